/*
 * Checks two building blocks on their own: how SmsSettings judges a business's settings row, and
 * the Blowfish cipher together with its 32-bit word addition. The settings rows are built in
 * memory as a DataSet, one row per case.
 */
using System.Data;
using RALLAVIK.Crypto;
using SyteTra.General;
using Xunit;

namespace OPUSSMS.Tests
{
    public class SmsSettingsRuleTests
    {
        /// <summary>
        /// Six businesses, one per case: valid supplier 1, valid supplier 2, inactive, unknown
        /// supplier 9, supplier 1 with empty DecryptedData, and supplier 2 with service id 0.
        /// </summary>
        private static DataSet Settings()
        {
            var ds = new DataSet();
            DataTable t = ds.Tables.Add("SMSSettings");
            t.Columns.Add("Business_ID", typeof(int));
            t.Columns.Add("SMS_SupplierId", typeof(short));
            t.Columns.Add("Active", typeof(bool));
            t.Columns.Add("LinkMobilityUserName", typeof(string));
            t.Columns.Add("LinkMobilityServiceId", typeof(int));
            t.Columns.Add("DecryptedData", typeof(string));
            t.Rows.Add(1, (short)1, true, null, null, "remote-1");
            t.Rows.Add(2, (short)2, true, "user", 42, "secret");
            t.Rows.Add(3, (short)1, false, null, null, "remote-3");
            t.Rows.Add(4, (short)9, true, null, null, "");
            t.Rows.Add(5, (short)1, true, null, null, "");
            t.Rows.Add(6, (short)2, true, "user", 0, "secret");
            return ds;
        }

        [Fact]
        public void SettingsOfEachBusinessAreJudgedAfresh()
        {
            DataSet ds = Settings();
            // One instance serves every lookup, so each assertion also checks that a lookup clears
            // the flags left by the one before, as business 99 followed by 2 shows.
            var s = new SmsSettings();

            s.GetSmsSettingsForBusinessId(ds, 1);
            Assert.False(s.NotValid());
            Assert.Equal(SMS_SupplierId.TwentyFirst, s.SmsSupplierId);
            Assert.Equal("remote-1", s.UniqueAccountId());

            s.GetSmsSettingsForBusinessId(ds, 99);
            Assert.True(s.MissingSettingsForBusinessId);
            Assert.True(s.NotValid());

            s.GetSmsSettingsForBusinessId(ds, 2);
            Assert.False(s.MissingSettingsForBusinessId);
            Assert.False(s.NotValid());
            Assert.Equal("user", s.LinkMobilityUserName);
            Assert.Equal(42, s.LinkMobilityServiceId);
            Assert.Equal("secret", s.LinkMobilityPassword);
            Assert.NotEqual(s.UniqueSupplierAndAccountId(), new SmsSettings().UniqueSupplierAndAccountId());

            s.GetSmsSettingsForBusinessId(ds, 3);
            Assert.True(s.InactiveSettingsForBusinessId);

            s.GetSmsSettingsForBusinessId(ds, 4);
            Assert.True(s.UnknownSmsSupplierId);
            Assert.Equal(9, s.SmsSupplierIdInteger);

            s.GetSmsSettingsForBusinessId(ds, 5);
            Assert.False(s.UnknownSmsSupplierId);
            Assert.True(s.EmptyOrIncompleteSupplierSettings());

            s.GetSmsSettingsForBusinessId(ds, 6);
            // Supplier 2 counts as incomplete with service id 0, even though the user name and
            // password are set.
            Assert.True(s.EmptyOrIncompleteSupplierSettings());
        }
    }

    public class BlowfishTests
    {
        [Fact]
        public void CipherRoundTripsAndDependsOnTheKey()
        {
            foreach (string text in new[] { "", "remote-1", "exactly8", "Ålesund æøå 1234567890" })
            {
                string cipher = Blowfish.Encrypt("<settings-encryption-key>", text);
                // The output comes in whole 8-byte blocks. The NotEqual check below also means the
                // empty text yields a non-empty cipher.
                Assert.Equal(0, cipher.Length % 8);
                Assert.NotEqual(text, cipher);
                Assert.Equal(text, Blowfish.Decrypt("<settings-encryption-key>", cipher));
                // A different key string gives a different cipher for the same text.
                Assert.NotEqual(cipher, Blowfish.Encrypt("<checksum-encryption-key>", text));
            }
        }

        [Fact]
        public void WordsAddModulo2To32()
        {
            long a = -1, b = 1;
            // -1 is the all-ones 32-bit word, so adding 1 wraps to 0.
            Assert.Equal(0, UnsignedWord.uw_WordAdd(ref a, ref b));
        }
    }
}
