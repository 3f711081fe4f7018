/*
 * Holds the fields that Utils.ParseServerStatus extracts from a status string; any field the
 * string lacks stays an empty string.
 */
namespace IxreVia.Utilities
{
    public class ServerStatus
    {
        public string LicenceFileHash = string.Empty;

        public string ApplicationLatestVersion = string.Empty;
        public string ApplicationLatestVersionReleasedAt = string.Empty;

        public string ApplicationForceVersion = string.Empty;
        public string ApplicationForceVersionReleasedAt = string.Empty;
    }
}
