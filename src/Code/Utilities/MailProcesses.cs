using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using LeadTracker.Models.Entities;
using SendGrid;
using SendGrid.Helpers.Mail;

namespace LeadTracker.Code.Utilities
{
    /// <summary>
    /// Sends notification mail through SendGrid with the mail settings of AppSettings.
    /// </summary>
    public static class MailProcesses
    {
        /// <summary>
        /// Sends one mail to every address in recipients (separated by ',' or ';') whose body shows
        /// the rows of the first table of ds as an HTML table. Throws when the send fails.
        /// </summary>
        public static void SendMailByProcess(string recipients, string subject, DataSet ds, AppSettings appSettings)
        {
            var message = new SendGridMessage
            {
                From = new EmailAddress(appSettings.MailSettingsMailFrom, appSettings.MailDisplayName),
                Subject = subject,
                HtmlContent = HtmlTable(ds.Tables[0])
            };
            foreach (var recipient in recipients.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                message.AddTo(recipient.Trim());

            var client = new SendGridClient(appSettings.MailSettingsApiKey, appSettings.MailSettingsHost);
            var response = client.SendEmailAsync(message).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
                throw new ApplicationException("Failed to send mail: " + response.StatusCode + " " + response.Body.ReadAsStringAsync().GetAwaiter().GetResult());
        }

        private static string HtmlTable(DataTable table)
        {
            var html = new StringBuilder("<table><tr>");
            foreach (DataColumn column in table.Columns)
                html.Append("<th>").Append(WebUtility.HtmlEncode(column.ColumnName)).Append("</th>");
            html.Append("</tr>");
            foreach (DataRow row in table.Rows)
                html.Append("<tr>").Append(string.Concat(row.ItemArray.Select(value => "<td>" + WebUtility.HtmlEncode(value.ToString()) + "</td>"))).Append("</tr>");
            return html.Append("</table>").ToString();
        }
    }
}
