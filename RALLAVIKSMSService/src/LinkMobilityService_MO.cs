/*
 * Declares the WCF client side of a SOAP service with two operations, send and getReply, and the
 * data types they carry. XmlSerializer writes each data class in the namespace held by the shared
 * constant, so changing that constant changes the namespace of every element. DLRMOWSClient takes
 * the name of a configured endpoint and passes each call straight on to the channel that
 * ClientBase builds for that endpoint.
 */
using System.ServiceModel;
using System.Xml.Serialization;

namespace SyteTra.LinkMobilityService_MO
{
    /// <summary>
    /// Service reference for LinkMobility's DLRMOWS SOAP service (SOAP 1.1, document literal,
    /// XmlSerializer). The client endpoints DLRMOWSPort1, DLRMOWSPort2 and DLRMOWSPortNHN in
    /// App.config name this contract.
    /// </summary>
    [ServiceContract(Namespace = DLRMOWSNamespace.Value, ConfigurationName = "LinkMobilityService_MO.DLRMOWS")]
    [XmlSerializerFormat]
    public interface DLRMOWS
    {
        /// <summary>
        /// ReplyAction "*" lets the client accept a response message with any action header.
        /// </summary>
        [OperationContract(Action = "send", ReplyAction = "*")]
        sendResult send(sendParameters sendParameters);

        [OperationContract(Action = "getReply", ReplyAction = "*")]
        reply[] getReply(int serviceId, string username, string password);
    }

    public static class DLRMOWSNamespace
    {
        public const string Value = "urn:dlrmows";
    }

    [XmlType(Namespace = DLRMOWSNamespace.Value)]
    public class sendParameters
    {
        public string username;
        public int serviceId;
        public string password;
        public string source;
        public int sourceTON;
        public string destination;
        public int destinationTON;
        public int dcs;
        public bool useDeliveryReport;
        public int validityTime;
        public string tariffClass;
        public int vat;
        public string userData;
        /// <summary>
        /// XmlElement writes each array item as its own customParameter element directly inside
        /// sendParameters, with no wrapping array element.
        /// </summary>
        [XmlElement("customParameter")]
        public customParameter[] customParameter;
    }

    [XmlType(Namespace = DLRMOWSNamespace.Value)]
    public class customParameter
    {
        public string key;
        public string value;
    }

    [XmlType(Namespace = DLRMOWSNamespace.Value)]
    public class sendResult
    {
        public int resultCode;
        public string resultDescription;
        public long messageId;
        /// <summary>
        /// Under the XmlSerializer's Specified convention, messageId is written only when this is
        /// true, and reading sets it to true when the message carries a messageId element. So false
        /// means no id came back, even though messageId then reads 0.
        /// </summary>
        [XmlIgnore]
        public bool messageIdSpecified;
    }

    [XmlType(Namespace = DLRMOWSNamespace.Value)]
    public class reply
    {
        public string replyType;
        public int responseCode;
        public long messageId;
        public string destination;
        public string userdata;
        public long timestamp;
    }

    public class DLRMOWSClient : ClientBase<DLRMOWS>, DLRMOWS
    {
        /// <summary>
        /// The name must match a client endpoint in the configuration file; ClientBase throws
        /// InvalidOperationException when none does.
        /// </summary>
        public DLRMOWSClient(string endpointConfigurationName) : base(endpointConfigurationName)
        {
        }

        public sendResult send(sendParameters sendParameters)
        {
            // Channel is created on first use; a failed call surfaces here as the exception the
            // channel throws.
            return Channel.send(sendParameters);
        }

        public reply[] getReply(int serviceId, string username, string password)
        {
            return Channel.getReply(serviceId, username, password);
        }
    }
}
