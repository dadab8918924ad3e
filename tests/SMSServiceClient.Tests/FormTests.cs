using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using RALLAVIK.SMSServiceClient;
using Xunit;

namespace SMSServiceClient.Tests
{
    public class FormTests
    {
        [Fact]
        public void FormsConstructWithTheirResources()
        {
            using (var about = new About())
                Assert.NotNull(about.Icon);
            using (var settings = new SMSSetting(null))
                Assert.NotNull(settings.Icon);
        }

        [Fact]
        public void LanguageResourcesFollowTheUICulture()
        {
            CultureInfo before = Thread.CurrentThread.CurrentUICulture;
            try
            {
                foreach (var language in new[] { new[] { "en-gb", "Delete" }, new[] { "fi-fi", "Poista" },
                    new[] { "nb-no", "Slett" }, new[] { "sv-se", "Ta bort" } })
                {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(language[0], true);
                    using (var settings = new SMSSetting(null))
                        Assert.Equal(language[1], settings.Controls.Find("cmdDelete", true).Single().Text);
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = before;
            }
        }
    }
}
