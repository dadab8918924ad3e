using System;
using System.Collections.Generic;
using System.Linq;
using RALLAVIK.SMSService;
using Xunit;

namespace SMSServiceClient.Tests
{
    public class ClientRuleTests
    {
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
