using System;

namespace IxreVia.Utilities
{
    /// <summary>
    /// Stable id of this machine and user, stored as the instance id.
    /// </summary>
    public static class FingerPrint
    {
        public static string Value()
        {
            string hash = Utils.md5(Environment.MachineName + "|" + Environment.UserName + "|" + Environment.UserDomainName + "|" + Environment.ProcessorCount + "|" + Environment.OSVersion.Platform).ToUpper();
            return hash.Substring(0, 8) + "-" + hash.Substring(8, 8) + "-" + hash.Substring(16, 8) + "-" + hash.Substring(24, 8);
        }
    }
}
