/*
 * Defines the contract the client calls over the named pipe. Settings travel as XML strings in
 * both directions, and GetHasSmsToSend reports pending messages.
 */
using System.ServiceModel;
using System.ServiceModel.Description;
using RALLAVIK.SMSServiceClient.ServiceContracts;

namespace RALLAVIK.SMSServiceClient.ServiceContracts
{
    [ServiceContract()]
    public interface ISmsSettingsService
    {
        [OperationContract()]
        string GetSettings();

        [OperationContract()]
        void UpdateSettings(string settingsAsXmlString);

        [OperationContract()]
        bool GetHasSmsToSend();
    }
}
