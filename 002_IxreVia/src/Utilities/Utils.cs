/*
 * Static helpers for local-time dates and Unix seconds, street address splitting, number and list
 * parsing, plural word choice, MD5 hex hashing, substring cutting, server status parsing and
 * property checks on dynamic objects. Every Unix conversion counts seconds from UTCStartDate and
 * clamps earlier times to 0, and unparsable date text falls back to that same start date.
 */
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace IxreVia.Utilities {
    public class Utils {
        /// <summary>
        /// Despite the name, this is midnight of 1970-01-01 in local time, so seconds are counted
        /// from local wall-clock midnight, not from UTC.
        /// </summary>
        public static DateTime UTCStartDate = new DateTime(1970, 1, 1, 0, 0, 0, 0, DateTimeKind.Local);

        public static DateTime StringToDateTime(string dt) {
            // Null, empty and unparsable input all map to UTCStartDate, which the Unix helpers
            // turn into 0.
            if (dt == "" || dt == null) {
                return UTCStartDate;
            }
            DateTime parsed;
            if (DateTime.TryParse(dt, out parsed)) {
                return parsed;
            }
            // This fallback parse uses RoundtripKind, which keeps a trailing Z as DateTimeKind.Utc
            // instead of converting the value to local time.
            if (DateTime.TryParse(dt, null, DateTimeStyles.RoundtripKind, out parsed)) {
                return parsed;
            }
            return UTCStartDate;
        }

        public static long StringToUnixTime(string dt) {
            DateTime valueDateTime = StringToDateTime(dt);
            
            TimeSpan diff = valueDateTime - UTCStartDate;
            // DateTime subtraction ignores Kind, so a Utc value is treated as wall-clock time;
            // dates before UTCStartDate clamp to 0 and fractions of a second are truncated.
            return Math.Max((long)diff.TotalSeconds, 0);
        }

        public static DateTime UnixTimeToDateTime(long v) {
            return UTCStartDate.AddSeconds(v);
        }

        public static DateTime Now() {
            return DateTime.Now;
        }

        public static long DateTimeToUnixTime(DateTime dt) {
            try {
                TimeSpan diff = dt - UTCStartDate;
                return Math.Max((long)diff.TotalSeconds, 0);
            } catch (Exception) {
                return 0;
            }
        }

        public static long GetMonthStart(DateTime dt) {
            var val = new DateTime(dt.Year, dt.Month, 1, 0, 0, 0, DateTimeKind.Local);
            return DateTimeToUnixTime(val);
        }

        public static long GetMonthEnd(DateTime dt) {
            var val = new DateTime(dt.Year, dt.Month, 1, 0, 0, 0, DateTimeKind.Local);
            val = val.AddMonths(1);
            // Goes to the first day of the next month and steps back one second, which gives
            // 23:59:59 on the month's last day; in a leap year February ends on the 29th.
            return DateTimeToUnixTime(val.AddSeconds(-1));
        }

        public static string DateTimeToString(DateTime dateTime) {
            return dateTime.ToString("yyyy-MM-dd");
        }

        public static string DateTimeToStringAPI(DateTime dateTime) {
            // Local values are converted to UTC before printing with a literal Z; Unspecified and
            // Utc values are printed unchanged.
            if (dateTime.Kind == DateTimeKind.Local) {
                dateTime = dateTime.ToUniversalTime();
            }
            return dateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }

        public static string DateTimeToStringWithTime(DateTime dateTime) {
            if (dateTime.Kind == DateTimeKind.Utc) {
                dateTime = dateTime.ToLocalTime();
            }
            return dateTime.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public static string DateTimeUTCToStringWithTime(DateTime dateTime) {
            // ToLocalTime treats Unspecified as UTC, so unlike DateTimeToStringWithTime this
            // shifts any value that is not Local.
            return dateTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
        }

        public static Dictionary<string, string> ParseAddressStreet(string street) {
            Dictionary<string, string> output = new Dictionary<string, string>();
            // Looks for a street, a space-led house number, a non-digit separator and a premises
            // number: "Long Street 12A/5" gives Street "Long Street", HouseNumber "12A" and
            // PremisesNumber "5".
            Match m = Regex.Match(street, "(.+)(\\s\\d+\\w{0,3})([^\\d]+(\\d+\\w{0,3}))");
            if (m.Success) {
                output["Street"] = m.Groups[1].ToString().Trim();
                output["HouseNumber"] = m.Groups[2].ToString().Trim();
                output["PremisesNumber"] = m.Groups[4].ToString().Trim();
            } else {
                // Without a premises number, "Long Street 12" gives Street "Long Street" and
                // HouseNumber "12"; neither pattern is anchored at the end, so any text after the
                // last match is dropped.
                m = Regex.Match(street, "(.+)(\\s\\d+\\w{0,3})");
                if (m.Success) {
                    output["Street"] = m.Groups[1].ToString().Trim();
                    output["HouseNumber"] = m.Groups[2].ToString().Trim();
                    output["PremisesNumber"] = "";
                } else {
                    // Without a space followed by a digit, the whole input becomes Street.
                    output["Street"] = street;
                    output["HouseNumber"] = "";
                    output["PremisesNumber"] = "";
                }
            }

            Logger.Debug("Utils", "Podział adresu " + street + " na S=" + output["Street"] + ", H=" + output["HouseNumber"] + ", P=" + output["PremisesNumber"]);

            return output;
        }

        public static string LongArrayToString(long[] arr, string sep = ",") {
            string output = "";
            foreach (long subarr in arr) {
                // An empty array gives an empty string; a number is never empty, so the first
                // element is the only one written without the separator.
                output += (output == "" ? "" : sep) + subarr;
            }
            return output;
        }

        public static long[] StringToLongArray(string v) {
            if (v == null || v == "") {
                return new long[] { };
            }
            // The text is split on commas only; an empty segment, as in "1,,2" or after a trailing
            // comma, makes long.Parse throw.
            return v.Split(',').Select(h => {
                return long.Parse(h);
            }).ToArray();
        }

        public static string StringEscape(string v) {
            // Doubles each single quote, the SQL convention for escaping a string literal; a null
            // input throws.
            return v.Replace("'", "''");
        }

        public static float StringToFloat(string v) {
            // When both '.' and ',' appear, commas count as thousands separators: "1,234.5" gives
            // 1234.5. Otherwise spaces are removed and a comma becomes the decimal point: "1
            // 234,5" gives 1234.5.
            if (v.IndexOf('.') > -1 && v.IndexOf(',') > -1) {
                return float.Parse(v.Replace(",", ""), CultureInfo.InvariantCulture);
            } else {
                return float.Parse(v.Replace(" ", "").Replace(",", "."), CultureInfo.InvariantCulture);
            }
        }
        public static string ChangeWord(long value, string[] words) {
            // Picks one of three forms: words[0] for exactly 1, words[1] when the last digit is 2
            // to 4 outside 12 to 14, and words[2] otherwise. So 22 gives words[1], while 12, 21
            // and 5 give words[2].
            if (value == 1) {
                return words[0];
            }
            long n1 = value % 10;
            long n2 = value % 100;
            if (n1 > 1 && n1 < 5) {
                if (n2 <= 10 || n2 >= 20) {
                    return words[1];
                }
            }
            return words[2];
        }

        public static string md5(string input) {
            // Produces 32 lowercase hex characters from the UTF-8 bytes; TaskExecution.GetHash and
            // Licence.Hash both depend on it, so changing the encoding or the casing changes their
            // values.
            using (MD5 md5 = MD5.Create()) {
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++) {
                    sb.Append(hashBytes[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        public static string CutString(string str, int offset, int length, string def = "") {
            if (str == null) {
                return def;
            }
            if (str.Length == 0) {
                return def;
            }
            if (offset >= str.Length) {
                return def;
            }
            // Clamps the length to the end of the string: CutString("abcdef", 4, 10) returns "ef".
            // A negative offset or length still reaches Substring, which throws.
            if (offset + length >= str.Length) {
                length = str.Length - offset;
            }
            return str.Substring(offset, length);
        }

        public static string CutString(string str, string start, string end) {
            // Returns the trimmed text between the first start and the next end after it, or null
            // when either is missing: ("a [ b ] c", "[", "]") gives "b".
            int posStart = str.IndexOf(start);
            if (posStart > -1) {
                int lengthStart = start.Length;
                int posEnd = str.IndexOf(end, posStart + lengthStart);
                if (posEnd > -1) {
                    return str.Substring(posStart + lengthStart, posEnd - posStart - lengthStart).Trim();
                }
            }
            return null;
        }

        public static ServerStatus ParseServerStatus(string status) {

            // Formats are tried from most to least specific: h/a@b!c@d, h/a@b, h!c@d, !c@d, a@b,
            // then a lone h. The first match wins, and the order matters because the later
            // patterns would also match the fuller forms, putting their tail into a date field.
            Regex regex1 = new Regex(@"^([^/]*)/([^@]*)@(.+)!([^@]*)@(.+)$");
            Match m = regex1.Match(status);
            if (m.Success) {
                return new ServerStatus {
                    LicenceFileHash = m.Groups[1].Value,
                    ApplicationLatestVersion = m.Groups[2].Value,
                    ApplicationLatestVersionReleasedAt = m.Groups[3].Value,
                    ApplicationForceVersion = m.Groups[4].Value,
                    ApplicationForceVersionReleasedAt = m.Groups[5].Value
                };
            }

            Regex regex2 = new Regex(@"^([^/]*)/([^@]*)@(.+)$");
            m = regex2.Match(status);
            if (m.Success) {
                return new ServerStatus {
                    LicenceFileHash = m.Groups[1].Value,
                    ApplicationLatestVersion = m.Groups[2].Value,
                    ApplicationLatestVersionReleasedAt = m.Groups[3].Value
                };
            }

            Regex regex3 = new Regex(@"^([^/]*)!([^@]*)@(.+)$");
            m = regex3.Match(status);
            if (m.Success) {
                return new ServerStatus {
                    LicenceFileHash = m.Groups[1].Value,
                    ApplicationForceVersion = m.Groups[2].Value,
                    ApplicationForceVersionReleasedAt = m.Groups[3].Value
                };
            }

            Regex regex4 = new Regex(@"^!([^@]*)@(.+)$");
            m = regex4.Match(status);
            if (m.Success) {
                return new ServerStatus {
                    ApplicationForceVersion = m.Groups[1].Value,
                    ApplicationForceVersionReleasedAt = m.Groups[2].Value
                };
            }

            Regex regex5 = new Regex(@"^([^@]*)@(.+)$");
            m = regex5.Match(status);
            if (m.Success) {
                return new ServerStatus {
                    ApplicationLatestVersion = m.Groups[1].Value,
                    ApplicationLatestVersionReleasedAt = m.Groups[2].Value
                };
            }

            // Any text without '@' is taken whole as the hash; text with '@' that fits no earlier
            // pattern, such as text ending in '@', gets the empty ServerStatus below.
            Regex regex6 = new Regex(@"^([^@]*)$");
            m = regex6.Match(status);
            if (m.Success) {
                return new ServerStatus {
                    LicenceFileHash = m.Groups[1].Value
                };
            }

            return new ServerStatus();
        }

        public static bool IsPropertyExist(dynamic settings, string name) {
            // ExpandoObject and JObject are checked by key; any other object is checked for a
            // public property through reflection, so fields and dynamically added members are not
            // found.
            if (settings is ExpandoObject) {
                return ((IDictionary<string, object>)settings).ContainsKey(name);
            }

            if (settings is JObject) {
                return ((JObject)settings).ContainsKey(name);
            }

            return settings.GetType().GetProperty(name) != null;
        }
    }
}
