/*
 * Adds incoming leads and changes lead states by calling SQL Server stored procedures on the raw
 * connection taken from the EF context. AddLead first reads the campaign's config row. It then
 * runs a lookup using the campaign's validation key, the lead's value for that key and a day
 * count; if that finds any row, nothing is inserted and null is returned. Otherwise it inserts the
 * lead, stores each data property as a key/value row and, when the config names notification
 * addresses, mails the stored data. UpdateLeadState reports success or failure in a small JSON
 * object instead of throwing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using LeadTracker.Data;
using System.Data;
using System.Data.Common;
using LeadTracker.Models.Entities;
using LeadTracker.Code.Utilities;
using LeadTracker.Data.Repositories;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;

namespace LeadTracker.Models
{
    public class LeadTrackerRepository : ILeadTrackerRepository

    {
        public LeadTrackerContext _leadTrackerContext { get; set; }

        public LeadTrackerRepository([FromServices] LeadTrackerContext context)
        {
            this._leadTrackerContext = context;
        }

        /// <summary>
        /// Expects a body with lead.campaignid, lead.inputtypeid, an optional lead.idtrx and a
        /// lead.data object. It returns the new lead id, read as the first column of AddLead's
        /// result, or null when the validation lookup finds a row. One command object serves every
        /// procedure call in turn.
        /// </summary>
        public object AddLead(JObject item, AppSettings appSettings)
        {   
            DataSet ds = new DataSet();
            DataTable dt = new DataTable();
            DataTable dt2 = new DataTable();
            object idLead = null;
            try
            {
                // A missing or non-numeric campaignid or inputtypeid makes the cast throw, and the
                // catch wraps that error.
                int CAMPAIGNID = (int)item.SelectToken("lead.campaignid");
                int INPUTTYPEID = (int)item.SelectToken("lead.inputtypeid");
                string ani = "lead.data.ANI";
                var ANI = item.SelectToken(ani) != null ? (string)item.SelectToken(ani) : "";
                // Any of these six ANI values replaces the given campaign with 1, so the config
                // read, the validation lookup and the stored lead all use campaign 1.
                if (ANI== "5490000000001" ||ANI == "5490000000002" || ANI == "5490000000003" || ANI == "5490000000004" || ANI == "5490000000005" || ANI == "5490000000006")
                {
                    CAMPAIGNID = 1;
                };
                // Disposing the command leaves the context's connection alone. The connection is
                // opened only when it is not already open, and each call clears the previous
                // parameters before adding its own.
                using (var command = _leadTrackerContext.Database.GetDbConnection().CreateCommand())
                {
                    command.Parameters.Clear();
                    command.CommandText = "dbo.GetConfigCampaignById";
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CAMPAIGNID", SqlDbType.Int) { Value = CAMPAIGNID });

                    if (command.Connection.State != System.Data.ConnectionState.Open)
                        command.Connection.Open();

                    using (var r = command.ExecuteReader())
                    {
                        if (r.HasRows)
                        {
                            dt2.Load(r);
                        }
                        r.Close();
                    }
                //get campaign config
                string key = "lead.data." + dt2.Rows[0]["KEY_VALIDATE"];
                // The path comes from the config's KEY_VALIDATE column: with PHONE it reads
                // lead.data.PHONE, and a missing property gives an empty string. If the config
                // procedure returned no rows, Rows[0] throws and the catch wraps the error.
                string keyValue = item.SelectToken(key) != null ? (string)item.SelectToken(key) : "";


                command.Parameters.Clear();
                    command.CommandText = "dbo.GetKeyValueByValueDateAndCampaign";
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@KEY", SqlDbType.NVarChar) { Value = dt2.Rows[0]["KEY_VALIDATE"] });
                    command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@VALUE", SqlDbType.NVarChar) { Value = keyValue });
                    command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NDAYS", SqlDbType.Int) { Value = dt2.Rows[0]["NDAYS_VALIDATE"] });
                    command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CAMPAIGNID", SqlDbType.Int) { Value = CAMPAIGNID });

                    if (command.Connection.State != System.Data.ConnectionState.Open)
                        command.Connection.Open();

                    using (var r = command.ExecuteReader())
                    {
                        // A row here stops the add while idLead is still null; returning from
                        // inside the using blocks disposes the reader and the command.
                        if (r.HasRows)
                        {
                            return idLead;
                        }
                        r.Close();
                    }

                    command.Parameters.Clear();
                    command.CommandText = "dbo.AddLead";
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CAMPAIGNID", SqlDbType.TinyInt) { Value = CAMPAIGNID });
                    command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@INPUTTYPEID", SqlDbType.TinyInt) { Value = INPUTTYPEID });
                    command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@DATE", SqlDbType.DateTime) { Value = DateTime.Now });
                    // @IDTRX is sent only when lead.idtrx exists.
                    if (item.SelectToken("lead.idtrx") != null)
                    {
                        int idTRX = (int)item.SelectToken("lead.idtrx");
                        command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@IDTRX", SqlDbType.Int) { Value = idTRX });
                    }
                    if (command.Connection.State != System.Data.ConnectionState.Open)
                        command.Connection.Open();

                    // ExecuteScalar returns the first column of the first row. It is kept as an
                    // object and serves as the lead id for every data row and for the mail.
                    idLead = command.ExecuteScalar();

                    // lead.data must be an object, because each child is cast to JProperty; a
                    // missing lead.data gives a null that fails here.
                    foreach (var p in item.SelectToken("lead.data").Children())
                    {
                        // Each property is stored as its name and its value: a string as it is, any
                        // other value as its JSON text (a date without its quotes), so "NAME": "Ann"
                        // stores the key NAME and the value Ann, and "OK": true the value true.
                        var prop = (JProperty)p;
                        var value = prop.Value.Type == JTokenType.String ? (string)prop.Value : prop.Value.ToString(Formatting.None).Trim('"');

                        command.Parameters.Clear();
                        command.CommandText = "dbo.AddLeadData";
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@LEADID", SqlDbType.Int) { Value = idLead.ToString() });
                        command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@KEY", SqlDbType.NVarChar) { Value = prop.Name.Trim() });
                        command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@VALUE", SqlDbType.NVarChar) { Value = value.Trim() });

                        if (command.Connection.State != System.Data.ConnectionState.Open)
                            command.Connection.Open();

                        command.ExecuteScalar();
                    }
                    //get mail notifications config
                    if (!String.IsNullOrEmpty(dt2.Rows[0]["EMAIL_NOTIFICATIONS"].ToString()))
                    {
                        // This step runs only when EMAIL_NOTIFICATIONS holds text; a DBNull column
                        // prints as an empty string and is skipped as well.
                        command.Parameters.Clear();
                        command.CommandText = "dbo.GetLeadsDataByLeadId";
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@LEADID", SqlDbType.Int) { Value = idLead.ToString() });

                        if (command.Connection.State != System.Data.ConnectionState.Open)
                            command.Connection.Open();

                        DbDataReader MyDataReader = command.ExecuteReader();
                        dt.Load(MyDataReader);
                        ds.Tables.Add(dt);
                        // The mail receives the new lead's stored data rows in ds and a subject
                        // built from the lead id and the CAMPAIGN column. A failure here also ends
                        // in ApplicationException, although the lead and its data are already
                        // stored.
                        MailProcesses.SendMailByProcess(dt2.Rows[0]["EMAIL_NOTIFICATIONS"].ToString(), "Nuevo Lead "+ idLead + " ingresado en la campaña " +dt2.Rows[0]["CAMPAIGN"], ds, appSettings);
                    }
                    
                    return idLead;
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Failed to add Lead", ex);
            }
        }

        /// <summary>
        /// Reads lead_id and state_lead_id and runs UpdateLeadState; for lead_id 7 and
        /// state_lead_id 3 it returns {"state_lead_id":3,"error":0}. Any failure, including a
        /// missing id, is caught and returned as state_lead_id 1 with the exception message as the
        /// error.
        /// </summary>
        public object UpdateLeadState(JObject item)
        {
            JObject res;
            try
            {
                int LEADID = (int)item.SelectToken("lead_id");
                int STATELEADID = (int)item.SelectToken("state_lead_id");
                using (var command = _leadTrackerContext.Database.GetDbConnection().CreateCommand())
                {
                    command.CommandText = "dbo.UpdateLeadState";
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@LEADID", SqlDbType.Int) { Value = LEADID });
                    command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@STATELEADID", SqlDbType.TinyInt) { Value = STATELEADID });

                    if (command.Connection.State != System.Data.ConnectionState.Open)
                        command.Connection.Open();

                    command.ExecuteNonQuery();
                    res = JsonConvert.DeserializeObject<JObject>("{\"state_lead_id\":" + STATELEADID + ",\"error\":0}");
                }
            }
            catch (Exception ex)
            {
                // JsonConvert.ToString quotes and escapes the message, so a message that contains
                // quotes still yields valid JSON.
                res = JsonConvert.DeserializeObject<JObject>("{\"state_lead_id\":1,\"error\":" + JsonConvert.ToString(ex.Message) + "}");
            }
          
            return res;
        }

    }
}
