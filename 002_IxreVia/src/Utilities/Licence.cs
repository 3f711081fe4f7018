/*
 * Holds the active licence limits and owner details in static fields. Load first resets the limits
 * to the demo tier, then decrypts the licence text with PASSPHRASE, reads it as a JSON dictionary
 * of strings and overwrites the fields; any exception sends it back to the demo limits. The Load*
 * tier methods set fixed limit sets, and CompareVatId matches tax ids by their digits alone.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace IxreVia.Utilities
{
    public static class Licence
    {
        public const string TYPE_DEMO = "demo";
        public const string TYPE_STANDARD = "standard";
        public const string TYPE_BUSINESS = "business";
        public const string TYPE_PREMIUM = "premium";
        public const string TYPE_UNLIMITED = "unlimited";

        public static string
            PASSPHRASE = string.Empty,
            Id = string.Empty,
            Hash = string.Empty,
            InstanceId = string.Empty,
            Type = TYPE_DEMO;

        /// <summary>
        /// Start-up values equal the STANDARD tier; Load replaces them with the DEMO tier, which
        /// differs only in CouriersNumber being 1.
        /// </summary>
        public static int
            AllegroAccountsNumber = 1,
            AllegroItemsNumber = 200,
            NumberOfOrdersPerMonth = 400,
            NumberOfMonthsInHistory = 1,
            NumberOfApplicationInstances = 1,
            CouriersNumber = 0;

        public static string
            CompanyName = string.Empty,
            CompanyVatId = string.Empty,
            CompanyEmail = string.Empty,
            Validity = string.Empty,
            Terms = string.Empty;

        public static void Load(string licence)
        {
            try
            {
                // Resetting first means an empty or undecryptable licence, or a repeated Load,
                // leaves the demo limits instead of the numbers from an earlier licence.
                LoadDEMO();
                if (string.IsNullOrEmpty(licence)) return;
                var licenceDecrypted = Cipher.Decrypt(licence, PASSPHRASE);
                if (string.IsNullOrEmpty(licenceDecrypted)) return;
                var licenceData = JsonConvert.DeserializeObject<Dictionary<string, string>>(licenceDecrypted);
                // These keys are required: a missing key throws KeyNotFoundException and a
                // non-numeric limit throws FormatException, and both are caught below.
                Id = licenceData["Id"];
                Type = licenceData["Type"];
                AllegroAccountsNumber = int.Parse(licenceData["AllegroAccountsNumber"]);
                AllegroItemsNumber = int.Parse(licenceData["AllegroItemsNumber"]);
                NumberOfOrdersPerMonth = int.Parse(licenceData["NumberOfOrdersPerMonth"]);
                NumberOfMonthsInHistory = int.Parse(licenceData["NumberOfMonthsInHistory"]);
                NumberOfApplicationInstances = int.Parse(licenceData["NumberOfApplicationInstances"]);
                // CouriersNumber is optional; when it is absent or not numeric, the value 1 set by
                // LoadDEMO stays.
                if (licenceData.ContainsKey("CouriersNumber") && int.TryParse(licenceData["CouriersNumber"], out int couriersTemp)) CouriersNumber = couriersTemp;
                CompanyName = licenceData["CompanyName"];
                CompanyVatId = licenceData["CompanyVatId"];
                CompanyEmail = licenceData["CompanyEmail"];
                Validity = licenceData["Validity"];
                Terms = licenceData["Terms"];
                // The hash is taken over the encrypted text as passed in, not over the decrypted
                // data.
                Hash = Utils.md5(licence);

                Logger.Info("Licence", "Wczytano licencję " + Id.ToUpper() + " (" + Type + ") ważną do " + Validity);
            }
            catch (Exception)
            {
                // LoadDEMO resets only the numeric limits, so Id, Type and any company fields read
                // before the failure keep their licence values.
                LoadDEMO();
            }
        }

        public static void LoadDEMO() {
            AllegroAccountsNumber = 1;
            AllegroItemsNumber = 200;
            NumberOfOrdersPerMonth = 400;
            NumberOfMonthsInHistory = 1;
            NumberOfApplicationInstances = 1;
            CouriersNumber = 1;
        }

        public static void LoadSTANDARD(){
            AllegroAccountsNumber = 1;
            AllegroItemsNumber = 200;
            NumberOfOrdersPerMonth = 400;
            NumberOfMonthsInHistory = 1;
            NumberOfApplicationInstances = 1;
            CouriersNumber = 0;
        }
        public static void LoadBUSINESS(){
            AllegroAccountsNumber = 5;
            AllegroItemsNumber = 500;
            NumberOfOrdersPerMonth = 1000;
            NumberOfMonthsInHistory = 2;
            NumberOfApplicationInstances = 1;
            CouriersNumber = 0;
        }
        public static void LoadPREMIUM(){
            AllegroAccountsNumber = 10;
            AllegroItemsNumber = 2500;
            NumberOfOrdersPerMonth = 5000;
            NumberOfMonthsInHistory = 3;
            NumberOfApplicationInstances = 3;
            CouriersNumber = 3;
        }
        public static void LoadUNLIMITED(){
            AllegroAccountsNumber = 99;
            AllegroItemsNumber = 999999;
            NumberOfOrdersPerMonth = 999999;
            NumberOfMonthsInHistory = 3;
            NumberOfApplicationInstances = 9;
            CouriersNumber = 3;
        }

        public static bool CompareVatId(string vatId1, string vatId2)
        {
            // Every non-digit is removed before comparing, so "AB 12-34" and "1234" are equal, and
            // two ids with no digits at all are equal too; a null argument makes Regex.Replace
            // throw.
            var regex = new Regex(@"[^0-9]");
            return regex.Replace(vatId1, "") == regex.Replace(vatId2, "");
        }
    }
}
