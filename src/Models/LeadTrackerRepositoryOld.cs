/*
 * Adds leads and changes lead states through the Repository base class helpers, taking procedure
 * names from StoredProcedures.Leads. Its AddLead does less than LeadTrackerRepository's: it has no
 * campaign config, no validation lookup, no idtrx and no mail. It writes only the lead row and one
 * key/value row per data property. UpdateLeadState returns the same JSON shapes as the other
 * repository.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using LeadTracker.Data;
using LeadTracker.Data.Entities;
using StoredProceduresLeads = LeadTracker.Data.StoredProcedures.Leads;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using LeadTracker.Models.Entities;
using LeadTracker.Code.Utilities;
using LeadTracker.Data.Repositories;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace LeadTracker.Models
{
    public class LeadTrackerRepositoryOld : Repository, ILeadTrackerRepositoryOld

    {
        public LeadTrackerRepositoryOld(IDbManager dbManager) : base(dbManager)
        {

        }


        /// <summary>
        /// Returns the new lead id as an int. Any failure, including a missing campaignid,
        /// inputtypeid or lead.data, is rethrown as ApplicationException with the original as the
        /// inner exception.
        /// </summary>
        public object AddLead(JObject item)
        {
            DataSet ds = new DataSet();
            DataTable dt = new DataTable();
            try
            {
                int CAMPAIGNID = (int)item.SelectToken("lead.campaignid");
                int INPUTTYPEID = (int)item.SelectToken("lead.inputtypeid");

                IList<Parameter> parameters = new List<Parameter>();
                parameters.Add(CreateParameter("@CAMPAIGNID", DbType.Int32, ParameterDirection.Input, CAMPAIGNID));
                parameters.Add(CreateParameter("@INPUTTYPEID", DbType.Int32, ParameterDirection.Input, INPUTTYPEID));
                parameters.Add(CreateParameter("@DATE", DbType.DateTime, ParameterDirection.Input, DateTime.Now));
                // The scalar result is read as an int and sent as @LEADID to every AddLeadData
                // call below.
                int LEADID = ExecuteScalar<int>(StoredProceduresLeads.AddLead, parameters);


                foreach (var p in item.SelectToken("lead.data").Children())
                {
                    // As in LeadTrackerRepository: the property's name and its value, a string as
                    // it is and any other value as its JSON text, so "NAME": "Ann" stores NAME = Ann.
                    var prop = (JProperty)p;
                    var value = prop.Value.Type == JTokenType.String ? (string)prop.Value : prop.Value.ToString(Formatting.None).Trim('"');
                    // A new parameter list is built for each property, so no parameters carry over
                    // from the previous call. The name and value are trimmed, so " NAME " and
                    // "NAME" store the same key.
                    parameters = new List<Parameter> { CreateParameter("@LEADID", DbType.Int32, ParameterDirection.Input, LEADID),
                    CreateParameter("@KEY", DbType.String, ParameterDirection.Input, prop.Name.Trim()),
                    CreateParameter("@VALUE", DbType.String, ParameterDirection.Input, value.Trim())};
                    ExecuteScalar<int>(StoredProceduresLeads.AddLeadData, parameters);

                }

                return LEADID;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Failed to add Lead", ex);
            }

        }


        public object UpdateLeadState(JObject item)
        {
            JObject res;
            try
            {
                int LEADID = (int)item.SelectToken("lead_id");
                int STATELEADID = (int)item.SelectToken("state_lead_id");
                IList<Parameter> parameters = new List<Parameter>();
                parameters.Add(CreateParameter("@LEADID", DbType.Int32, ParameterDirection.Input, LEADID));
                // Here the state id is sent as Int32, and the success reply echoes it back; for
                // state_lead_id 3 the reply is {"state_lead_id":3,"error":0}.
                parameters.Add(CreateParameter("@STATELEADID", DbType.Int32, ParameterDirection.Input, STATELEADID));
                ExecuteNonQuery(StoredProceduresLeads.UpdateLeadState, parameters);
                res = JsonConvert.DeserializeObject<JObject>("{\"state_lead_id\":" + STATELEADID + ",\"error\":0}");
            }
            catch (Exception ex)
            {
                // Failures are returned, not thrown, as state_lead_id 1 with the escaped exception
                // message.
                res = JsonConvert.DeserializeObject<JObject>("{\"state_lead_id\":1,\"error\":" + JsonConvert.ToString(ex.Message) + "}");
            }
          
            return res;
        }

    }
}
