/*
 * Holds stored procedure names as static string fields, grouped by area; LeadTrackerRepositoryOld
 * takes the Leads names from here, while LeadTrackerRepository writes its procedure names inline.
 */
namespace LeadTracker.Data
{
    public class StoredProcedures
    {

        public class Leads
        {
            public static string AddLead = "AddLead";
            public static string AddLeadData = "AddLeadData";
            public static string UpdateLeadState = "UpdateLeadState";
            public static string GetLeadsByClientId = "GetLeadsByClientId";
            public static string GetLeadsDataByLeadId = "GetLeadsDataByLeadId";
        }

    }
}
