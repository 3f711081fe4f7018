/*
 * Stores settings as values under one per-user registry key, each named by a one-letter constant
 * and, by default, encrypted with Cipher under PASSPHRASE. Load makes sure the key exists and then
 * calls LoadLicence. LoadLicence reads the stored licence id and stores a machine fingerprint as
 * the instance id if none exists. It fetches the licence file through the API when none is stored,
 * passes it to Licence.Load, and writes back the id that results. App sets REGISTRY_SUBKEY,
 * REGISTRY_KEY and PASSPHRASE before calling Load.
 */
using Microsoft.Win32;
using System.Security.AccessControl;

namespace IxreVia.Utilities
{
    public static class Config
    {
        public static string REGISTRY_SUBKEY = string.Empty;
        public static string REGISTRY_KEY = string.Empty;
        public static string PASSPHRASE = string.Empty;

        public const string KEY_LICENCE_ID = "a";
        public const string KEY_LICENCE_FILE = "b";
        public const string KEY_INSTANCE_ID = "c";
        public const string KEY_SYNCHRONIZATION_AUTO_FETCH = "d";
        public const string KEY_SYNCHRONIZATION_INTERVAL = "e";
        public const string KEY_SYNCHRONIZATION_AUTO_EXPORT = "f";
        public const string KEY_SYNCHRONIZATION_AUTO_FROM = "j";
        public const string KEY_REMINDER = "g";
        public const string KEY_WIZARD = "h";
        public const string KEY_LOG_LEVEL = "k";
        public const string KEY_SYNCHRONIZATION_ITEMS_LINKING = "l";
        public const string KEY_SYNCHRONIZATION_STOCKS = "m";
        public const string KEY_SYNCHRONIZATION_STOCKS_INTERVAL = "n";
        public const string KEY_MINIMIZE_TO_TRAY = "o";
        public const string KEY_AUTOSTART = "p";
        public const string KEY_FILTERS = "r";

        public static void Load()
        {
            RegistryKey root = Registry.CurrentUser.OpenSubKey(REGISTRY_SUBKEY);

            // The subkey is created only when it is missing; otherwise the handle opened just to
            // test for it is closed.
            if (root == null)
            {
                Registry.CurrentUser.CreateSubKey(REGISTRY_SUBKEY);
            }
            else
            {
                root.Close();
            }

            LoadLicence(false);
        }

        public static void LoadLicence(bool force = false)
        {
            string licenceId = ReadValue(KEY_LICENCE_ID);

            // Without force, an empty stored licence id returns early and leaves Licence
            // untouched.
            if (!force && string.IsNullOrEmpty(licenceId))
            {
                return;
            }

            Licence.InstanceId = ReadValue(KEY_INSTANCE_ID);

            if (string.IsNullOrEmpty(Licence.InstanceId))
            {
                // The assignment inside the call sets Licence.InstanceId and stores it in one
                // step, so the fingerprint is made once and reused on later loads.
                WriteValue(KEY_INSTANCE_ID, Licence.InstanceId = FingerPrint.Value());
            }

            string licenceFile = ReadValue(KEY_LICENCE_FILE);

            if (string.IsNullOrEmpty(licenceFile))
            {
                // If the API call fails, licenceFile stays empty, nothing is saved, and
                // Licence.Load still receives the empty value.
                APIResult apiResult = API.GetLicenceFile();

                if (apiResult.Status == APIResult.STATUS_OK)
                {
                    SaveLicence(licenceFile = (string)apiResult.Result);
                }
            }

            Licence.Load(licenceFile);

            // The stored id is replaced by whatever Licence.Load set, so the registry follows the
            // loaded licence.
            if (string.IsNullOrEmpty(licenceId) || licenceId != Licence.Id)
            {
                WriteValue(KEY_LICENCE_ID, licenceId = Licence.Id);
            }
        }

        public static void SaveLicence(string licenceEncrypted)
        {
            WriteValue(KEY_LICENCE_FILE, licenceEncrypted);
        }

        public static string ReadValue(string key, string defaultValue = "", bool decrypt = true)
        {
            if (string.IsNullOrEmpty(REGISTRY_KEY))
            {
                return defaultValue;
            }

            // A missing value name gives "", and an empty value is treated as absent and returns
            // defaultValue. A value that fails decryption also yields defaultValue, through
            // Cipher.Decrypt.
            string value = (string)Registry.GetValue(REGISTRY_KEY, key, "");

            if (value.Length > 0)
            {
                if (!decrypt)
                {
                    return value;
                }

                return Cipher.Decrypt(value, PASSPHRASE, defaultValue);
            }

            return defaultValue;
        }

        public static void WriteValue(string key, string value, bool encrypt = true)
        {
            // Writes are silently skipped until App has set REGISTRY_KEY.
            if (string.IsNullOrEmpty(REGISTRY_KEY))
            {
                return;
            }

            if (encrypt)
            {
                // A null value encrypts to "", which ReadValue later treats as absent.
                Registry.SetValue(REGISTRY_KEY, key, Cipher.Encrypt(value, PASSPHRASE));
            }
            else
            {
                Registry.SetValue(REGISTRY_KEY, key, value);
            }
        }
    }
}
