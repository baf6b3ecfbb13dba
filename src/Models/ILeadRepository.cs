/*
 * Declares lead and campaign queries that take JObject criteria or a client id and return untyped
 * objects.
 */
using Newtonsoft.Json.Linq;

namespace LeadTracker.Models
{
    public interface ILeadRepository
    {
        object GetLeadsByCampaignIdAndDate(JObject item);

        object GetCampaignsByClientId(int clientId);

        object GetUser(JObject item);

        object GetLeadsByCampaignIdAndDateCsv(JObject item);
    }
}
