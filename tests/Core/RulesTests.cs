/*
 * Checks utility rules. A licence that can't be decrypted or parsed falls back to the demo limits.
 * Cipher output differs on every call and only decrypts with the same passphrase. Utils parses
 * streets, numbers written with either separator, id lists, Polish plural forms, substrings and a
 * server status string.
 */
using IxreVia.Utilities;
using Xunit;

namespace Tests.Core
{
    [Collection("App")]
    public class RulesTests
    {
        public RulesTests(AppFixture app)
        {
        }

        [Fact]
        public void LicenceFallsBackToDemoLimits()
        {
            // The unlimited licence is loaded first, so the demo values seen afterwards must come
            // from the fallback and not from leftover state.
            Licence.LoadUNLIMITED();
            Licence.Load("nie-jest-licencja");
            Assert.Equal(1, Licence.AllegroAccountsNumber);
            Assert.Equal(200, Licence.AllegroItemsNumber);
            Assert.Equal(1, Licence.CouriersNumber);

            Licence.LoadPREMIUM();
            // The content decrypts correctly, but a non-numeric account count still leaves the
            // demo limit of 1.
            Licence.Load(Cipher.Encrypt("{\"Id\":\"x\",\"Type\":\"premium\",\"AllegroAccountsNumber\":\"dużo\"}", Licence.PASSPHRASE));
            Assert.Equal(1, Licence.AllegroAccountsNumber);
            // The comparison ignores the PL prefix, spaces and dashes.
            Assert.True(Licence.CompareVatId("PL 123-456-78-90", "1234567890"));
        }

        [Fact]
        public void CipherRoundTripsOnlyWithItsPassphrase()
        {
            string encrypted = Cipher.Encrypt("zażółć gęślą jaźń", "hasło");
            // Two encryptions of the same text differ, yet either one decrypts.
            Assert.NotEqual(encrypted, Cipher.Encrypt("zażółć gęślą jaźń", "hasło"));
            Assert.Equal("zażółć gęślą jaźń", Cipher.Decrypt(encrypted, "hasło"));
            // A wrong passphrase returns the given default instead of throwing.
            Assert.Equal("brak", Cipher.Decrypt(encrypted, "inne", "brak"));
            Assert.Equal("", Cipher.Encrypt(null, "hasło"));
        }

        [Fact]
        public void UtilsParseAddressesNumbersAndWords()
        {
            // The text is split into street, house number and the premises number after the slash;
            // missing parts come back as empty strings.
            var address = Utils.ParseAddressStreet("Długa 12a/3");
            Assert.Equal(new[] { "Długa", "12a", "3" }, new[] { address["Street"], address["HouseNumber"], address["PremisesNumber"] });
            address = Utils.ParseAddressStreet("Długa 12");
            Assert.Equal(new[] { "Długa", "12", "" }, new[] { address["Street"], address["HouseNumber"], address["PremisesNumber"] });
            address = Utils.ParseAddressStreet("Rynek");
            Assert.Equal(new[] { "Rynek", "", "" }, new[] { address["Street"], address["HouseNumber"], address["PremisesNumber"] });

            // Both a comma and a space are accepted as the thousands separator, and both a dot and
            // a comma as the decimal mark.
            Assert.Equal(1234.5f, Utils.StringToFloat("1,234.5"));
            Assert.Equal(1234.5f, Utils.StringToFloat("1 234,5"));
            Assert.Equal(new long[] { 3, 5 }, Utils.StringToLongArray("3,5"));
            Assert.Empty(Utils.StringToLongArray(""));
            Assert.Equal("3,5", Utils.LongArrayToString(new long[] { 3, 5 }));

            var words = new[] { "zamówienie", "zamówienia", "zamówień" };
            // 1 takes the first form, 22 ends in 2 and isn't 12–14 so it takes the second, and 12
            // takes the third.
            Assert.Equal("zamówienie", Utils.ChangeWord(1, words));
            Assert.Equal("zamówienia", Utils.ChangeWord(22, words));
            Assert.Equal("zamówień", Utils.ChangeWord(12, words));

            // A cut that runs past the end is clipped ("abcdef" from 4 gives "ef"); a start past
            // the end gives "". The marker overload returns the trimmed text between the markers.
            Assert.Equal("ef", Utils.CutString("abcdef", 4, 10));
            Assert.Equal("", Utils.CutString("Jan", 50, 50));
            Assert.Equal("środek", Utils.CutString("[ środek ]", "[", "]"));

            // In h/1.2@d1!1.1@d2 the hash comes before the slash, the latest version before the
            // first @, and the forced version after the ! up to the next @.
            var status = Utils.ParseServerStatus("h/1.2@d1!1.1@d2");
            Assert.Equal("h", status.LicenceFileHash);
            Assert.Equal("1.2", status.ApplicationLatestVersion);
            Assert.Equal("1.1", status.ApplicationForceVersion);
        }
    }
}
