/*
 * Handles adding leads and changing a lead's state under api/LeadTracker, passing each JSON body
 * to a LeadTrackerRepository created over the injected context. Mail options are read once, at
 * construction, and AddLead receives them as a fresh AppSettings built on each call. Exceptions
 * thrown by the actions go to ApiExceptionFilter, which is resolved from the service container,
 * and the CorsPolicy policy governs cross-origin calls.
 */
using LeadTracker.Data;
using LeadTracker.Filters;
using LeadTracker.Models;
using LeadTracker.Models.Entities;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;

namespace LeadTracker.Controllers
{
    [ServiceFilter(typeof(ApiExceptionFilter))]
    [EnableCors("CorsPolicy")]
    [Route("api/[controller]")]
    public class LeadTrackerController : Controller
    {
       private readonly ILeadTrackerRepository _leadTrackerRepository;
        public MailSettings MailSettings { get; }
        public LeadTrackerContext _leadTrackerContext { get; set; }

        public LeadTrackerController([FromServices] LeadTrackerContext context, IOptions<MailSettings> mailSettings)
        {
            _leadTrackerRepository = new LeadTrackerRepository(context);
            MailSettings = mailSettings.Value;
        }


        [HttpPost("add")]
        public IActionResult AddLead([FromBody] JObject item)
        {
            return Ok(_leadTrackerRepository.AddLead(item, AppSettings()));
        }

        [HttpPost("changestate")]
        public IActionResult UpdateLeadState([FromBody] JObject item)
        {
            return Ok(_leadTrackerRepository.UpdateLeadState(item));
        }

        [HttpGet("throw")]
        public dynamic Throw()
        {
            throw new System.InvalidOperationException("This is an unhandled exception");
        }

        /// <summary>
        /// NonAction keeps MVC from routing requests to this public method. It copies the four mail
        /// values into a new AppSettings on each call.
        /// </summary>
        [NonAction]
        public AppSettings AppSettings()
        {
            return new AppSettings
            {
                MailSettingsMailFrom = MailSettings.MailFrom,
                MailDisplayName = MailSettings.DisplayName,
                MailSettingsApiKey = MailSettings.ApiKey,
                MailSettingsHost = MailSettings.Host,
            };
        }
    }
}
