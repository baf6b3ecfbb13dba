/*
 * Declares JObject-based lead creation and state updates; here AddLead takes no AppSettings.
 */
using Newtonsoft.Json.Linq;

namespace LeadTracker.Models
{
    public interface ILeadTrackerRepositoryOld
    {
        object AddLead(JObject item);

        object UpdateLeadState(JObject item);
    }
}
