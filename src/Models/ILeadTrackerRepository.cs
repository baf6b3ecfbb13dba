/*
 * Declares lead creation and state updates from JObject input; AddLead also receives AppSettings.
 */
using LeadTracker.Models.Entities;
using Newtonsoft.Json.Linq;

namespace LeadTracker.Models
{
    public interface ILeadTrackerRepository
    {
        object AddLead(JObject item, AppSettings appSettings);

        object UpdateLeadState(JObject item);
    }
}
