/*
 * Exposes lead queries as HTTP endpoints under api/Lead. Each action passes the JSON body or route
 * value straight to a LeadRepository built in the constructor over the injected
 * LeadTrackerContext. It then wraps the repository's result in a 200 response.
 */
using LeadTracker.Data;
using LeadTracker.Models;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;

namespace LeadTracker.Controllers
{
    [Route("api/[controller]")]
    public class LeadController : Controller
    {
        private readonly ILeadRepository _leadRepository;
        public LeadTrackerContext _leadContext { get; set; }

        public LeadController([FromServices]  LeadTrackerContext context)
        {
            _leadRepository = new LeadRepository(context);
        }

        [HttpPost("getleads")]
        public IActionResult GetLeadsByCampaignIdAndDate([FromBody] JObject item)
        {
            return Ok(_leadRepository.GetLeadsByCampaignIdAndDate(item));
        }

        /// <summary>
        /// The {clientid} route segment binds to clientId because MVC matches route value names
        /// without regard to case.
        /// </summary>
        [HttpPost("getcampaigns/{clientid}")]
        public IActionResult GetCampaignsByClientId(int clientId)
        {
            return Ok(_leadRepository.GetCampaignsByClientId(clientId));
        }

        [HttpPost("getuser")]
        public IActionResult GetUser([FromBody] JObject item)
        {
            return Ok(_leadRepository.GetUser(item));
        }

        [HttpPost("getleadscsv")]
        public IActionResult GetLeadsByCampaignIdAndDateCsv([FromBody] JObject item)
        {
            return Ok(_leadRepository.GetLeadsByCampaignIdAndDateCsv(item));
        }

        /// <summary>
        /// Every GET to throw fails with an InvalidOperationException, so the request ends in
        /// whatever exception handling the pipeline has.
        /// </summary>
        [HttpGet("throw")]
        public dynamic Throw()
        {
            throw new System.InvalidOperationException("This is an unhandled exception");
        }
    }
}
