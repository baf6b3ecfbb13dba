/*
 * Plain settings holders with no logic. AppSettings carries the mail sender address, display name,
 * API key and host as flat properties, and LeadTrackerRepository.AddLead passes it on to the
 * mailer. MailSettings groups the same four values, and PathsFileNames holds an export path and
 * file name.
 */
namespace LeadTracker.Models.Entities
{
    #region Secciones para leer del appsettings.json
    public class AppSettings
    {
        public string MailSettingsMailFrom { get; set; }
        public string MailDisplayName { get; set; }
        public string MailSettingsApiKey { get; set; }
        public string MailSettingsHost { get; set; }
    }
    public class MailSettings
    {
        public string MailFrom { get; set; }
        public string DisplayName { get; set; }
        public string ApiKey { get; set; }
        public string Host { get; set; }
    }
    public class PathsFileNames
    {
        public string ExportPath { get; set; }
        public string ExportName { get; set; }
    }
    #endregion Secciones para leer del appsettings.json
}
