// Stand-in for the client side of System.ServiceModel on this machine (stubs/WindowsHost): Mono's
// WCF has no net.pipe client, so a call on the settings contract's channel is carried to the SCM
// stand-in, which hands it to the service's own implementation while the service's settings host
// is open at that address, and fails as a missing pipe would otherwise. Only what the client calls.
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using StandIn.WindowsHost;

namespace System.ServiceModel
{
    public enum CommunicationState
    {
        Created,
        Opening,
        Opened,
        Closing,
        Closed,
        Faulted
    }

    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
    public sealed class ServiceContractAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class OperationContractAttribute : Attribute
    {
    }

    public class NetNamedPipeBinding
    {
    }

    public class EndpointAddress
    {
        public EndpointAddress(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; private set; }
    }

    public class ChannelFactory<TChannel>
    {
        private readonly EndpointAddress _address;

        public ChannelFactory(NetNamedPipeBinding binding, EndpointAddress remoteAddress)
        {
            _address = remoteAddress;
            State = CommunicationState.Created;
        }

        public CommunicationState State { get; private set; }

        public TChannel CreateChannel()
        {
            State = CommunicationState.Opened;
            return (TChannel)new PipeChannel(typeof(TChannel), _address.Uri).GetTransparentProxy();
        }

        public void Close()
        {
            State = CommunicationState.Closed;
        }

        /// <summary>A call on the contract becomes a CALL request; strings travel as base64 of UTF-8.</summary>
        private sealed class PipeChannel : RealProxy
        {
            private readonly string _address;

            public PipeChannel(Type contract, string address) : base(contract)
            {
                _address = address;
            }

            public override IMessage Invoke(IMessage message)
            {
                var call = (IMethodCallMessage)message;
                try
                {
                    string argument = call.ArgCount == 0 ? "" : Convert.ToBase64String(Encoding.UTF8.GetBytes((string)call.GetArg(0)));
                    string answer = ScmConnection.Request("CALL", _address, call.MethodName, argument)[0];
                    Type type = ((Reflection.MethodInfo)call.MethodBase).ReturnType;
                    object result = type == typeof(void) ? null
                        : type == typeof(string) ? Encoding.UTF8.GetString(Convert.FromBase64String(answer))
                        : Convert.ChangeType(answer, type);
                    return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
                }
                catch (Exception e)
                {
                    return new ReturnMessage(e, call);
                }
            }
        }
    }
}

namespace System.ServiceModel.Description
{
    /// <summary>The namespace the contract file names; the client uses none of its types.</summary>
    internal static class NamespaceOfTheContractFile
    {
    }
}
