using System;
using System.Collections.Generic;
using System.Linq;
using RALLAVIK.SMSService;
using RALLAVIK.SMSServiceClient.ClientSettings;
using RALLAVIK.SMSServiceClient.ConfigurationNs;
using Xunit;

namespace SMSServiceClient.Tests
{
    public class ClientRuleTests
    {
        [Fact]
        public void WaitingSmsAreCountedAndUnreachableDatabasesListed()
        {
            var first = new ClientDatabase();
            var second = new ClientDatabase();
            first.AddSms(1);
            first.AddSms(32);
            first.AddSms(2);
            second.AddSms(1);
            var missing = new DatabaseConfiguration { Server = ClientDatabase.Server, Database = "Missing", Username = "sa", Password = "x" };
            ClientSettingsHandler.ConfigObject = new SmsServiceConfiguration();
            ClientSettingsHandler.ConfigObject.DatabasList.AddRange(new[] { first.Config, missing, second.Config });

            List<DatabaseConfiguration> failed;
            Assert.Equal(3, new GeneralFunctions().GetNumSMStoSend(out failed));
            Assert.Equal(new[] { missing }, failed);
        }

        [Fact]
        public void DatabaseListOfAServerLeavesOutTheSystemDatabases()
        {
            var first = new ClientDatabase();
            var second = new ClientDatabase(false);
            List<string> names = new GeneralFunctions().GetDatabaseList(
                string.Format("Data Source={0};Initial Catalog=Master;User ID=sa;Pwd=x", ClientDatabase.Server));
            Assert.Contains(first.Config.Database, names);
            Assert.Contains(second.Config.Database, names);
            Assert.DoesNotContain("master", names);
            Assert.Equal(names.OrderBy(n => n, StringComparer.CurrentCulture), names);
        }
    }
}
