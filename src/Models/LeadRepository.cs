/*
 * Runs three read procedures, each set up by a lambda that names the procedure and adds typed
 * parameters. Each goes through Execute, which opens the context's connection when it is closed,
 * loads the result into a DataTable and wraps any failure in an ApplicationException carrying the
 * message it was given. The CSV method reruns the lead query and formats the returned table.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using LeadTracker.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace LeadTracker.Models
{
    /// <summary>
    /// Runs the read procedures on the context's own database connection, as LeadTrackerRepository
    /// does, and returns each result as a DataTable.
    /// </summary>
    public class LeadRepository : ILeadRepository
    {
        public LeadTrackerContext _leadTrackerContext { get; set; }

        public LeadRepository([FromServices] LeadTrackerContext context)
        {
            this._leadTrackerContext = context;
        }

        public object GetLeadsByCampaignIdAndDate(JObject item)
        {
            return Execute("Failed to get Leads", command =>
            {
                command.CommandText = "dbo.GetLeadsByCampaignIdAndDate";
                // A missing or non-numeric JSON field throws here, inside setUp, so it surfaces as
                // "Failed to get Leads" like any database error.
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CAMPAIGNID", SqlDbType.Int) { Value = (int)item.SelectToken("campaignid") });
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@DATEFROM", SqlDbType.DateTime) { Value = (DateTime)item.SelectToken("datefrom") });
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@DATETO", SqlDbType.DateTime) { Value = (DateTime)item.SelectToken("dateto") });
            });
        }

        public object GetCampaignsByClientId(int clientId)
        {
            return Execute("Failed to get Campaigns", command =>
            {
                command.CommandText = "dbo.GetCampaignsByClientId";
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CLIENTID", SqlDbType.Int) { Value = clientId });
            });
        }

        /// <summary>
        /// The user's row (USERID, USERNAME, CLIENTID), or no row when username and password don't match.
        /// </summary>
        public object GetUser(JObject item)
        {
            return Execute("Failed to get User", command =>
            {
                command.CommandText = "dbo.GetUser";
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@USERNAME", SqlDbType.NVarChar) { Value = (string)item.SelectToken("username") });
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@PASSWORD", SqlDbType.NVarChar) { Value = (string)item.SelectToken("password") });
            });
        }

        /// <summary>
        /// A header of the column names, then a line per row; a value holding a comma, a quote or
        /// a line break is quoted.
        /// </summary>
        public object GetLeadsByCampaignIdAndDateCsv(JObject item)
        {
            // Execute always returns a DataTable, so this cast holds; a failure is already wrapped
            // once and is not wrapped again.
            var dt = (DataTable)GetLeadsByCampaignIdAndDate(item);
            var csv = new StringBuilder();
            csv.AppendLine(string.Join(",", dt.Columns.Cast<DataColumn>().Select(c => CsvValue(c.ColumnName))));
            foreach (DataRow row in dt.Rows)
                csv.AppendLine(string.Join(",", row.ItemArray.Select(v => CsvValue(Convert.ToString(v, CultureInfo.InvariantCulture)))));
            // AppendLine ends every line, the last one included, with Environment.NewLine.
            return csv.ToString();
        }

        private static string CsvValue(string value)
        {
            // A value of Doe, "Jr" becomes "Doe, ""Jr""": the inner quotes are doubled and the
            // whole value is wrapped in quotes.
            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        private DataTable Execute(string error, Action<System.Data.Common.DbCommand> setUp)
        {
            try
            {
                // Only the command is disposed. The connection belongs to the context and stays
                // open for later calls in the same scope.
                using (var command = _leadTrackerContext.Database.GetDbConnection().CreateCommand())
                {
                    command.CommandType = CommandType.StoredProcedure;
                    setUp(command);

                    // Opening an already open connection throws, so it is opened only while it is
                    // closed.
                    if (command.Connection.State != System.Data.ConnectionState.Open)
                        command.Connection.Open();

                    var dt = new DataTable();
                    using (var r = command.ExecuteReader())
                    {
                        // Load fills the columns and rows from the first result set only.
                        dt.Load(r);
                    }
                    return dt;
                }
            }
            catch (Exception ex)
            {
                // Every failure is wrapped, including a bad JSON cast in setUp and an error
                // opening the connection; the inner exception keeps the cause.
                throw new ApplicationException(error, ex);
            }
        }
    }
}
