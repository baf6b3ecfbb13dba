/*
 * Checks the api/leadtracker routes end to end: adding leads, duplicate rejection, changing state,
 * API errors and mail notification. All these tests share one database, with each other and with
 * LeadTests, so each one finds its own rows by the id it gets back or by a value no other test
 * uses, not by table totals. The mail tests read the fixture's queue of captured send calls and
 * match mail by a subject that holds the new lead id.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;
using static LeadTracker.Tests.DatabaseFactory;

namespace LeadTracker.Tests
{
    [Collection("Database")]
    public class LeadTrackerTests
    {
        private readonly DatabaseFactory _factory;
        private readonly HttpClient _client;

        public LeadTrackerTests(DatabaseFactory factory)
        {
            _factory = factory;
            _client = factory.CreateClient();
        }

        [Fact]
        public async Task AddStoresTheLeadWithItsDataAndIdtrx()
        {
            // The data keys are posted in the order PHONE, NAME, WEB, and the check below expects
            // them stored in that order by leaddataid, with the quotes and the URL kept as sent.
            var response = await _client.PostAsync("api/leadtracker/add", Json("""{"lead": {"campaignid": 1, "inputtypeid": 2, "idtrx": 77, "data": {"PHONE": "1001", "NAME": "Ann \"Annie\" Lee", "WEB": "https://example.com"}}}"""));

            var id = int.Parse(await response.Content.ReadAsStringAsync());
            // idtrx 77 is expected stored on the lead row beside the campaign and input type.
            Assert.Equal("1 2 77", _factory.Execute("SELECT concat_ws(' ', campaignid, inputtypeid, idtrx) FROM dbo.leads WHERE leadid = $1", id));
            Assert.Equal("PHONE=1001 NAME=Ann \"Annie\" Lee WEB=https://example.com", _factory.Execute("SELECT string_agg(key || '=' || value, ' ' ORDER BY leaddataid) FROM dbo.leaddata WHERE leadid = $1", id));
        }

        [Fact]
        public async Task AddRejectsTheSameKeyValueOnlyWithinTheCampaignsWindow()
        {
            // This puts a PHONE 2009 lead on campaign 1, dated 31 days back, straight through
            // dbo.AddLead. The next post adds PHONE 2001 now, which the repeat below must clash
            // with.
            _factory.Execute("INSERT INTO dbo.leaddata (leadid, key, value) VALUES ((SELECT dbo.AddLead(1, 1, localtimestamp - interval '31 days')), 'PHONE', '2009')");
            await _client.PostAsync("api/leadtracker/add", Json("""{"lead": {"campaignid": 1, "inputtypeid": 1, "data": {"PHONE": "2001"}}}"""));

            var repeat = await _client.PostAsync("api/leadtracker/add", Json("""{"lead": {"campaignid": 1, "inputtypeid": 1, "data": {"PHONE": "2001", "NAME": "Bob"}}}"""));
            var other = await _client.PostAsync("api/leadtracker/add", Json("""{"lead": {"campaignid": 1, "inputtypeid": 1, "data": {"PHONE": "2002"}}}"""));
            var outsideWindow = await _client.PostAsync("api/leadtracker/add", Json("""{"lead": {"campaignid": 1, "inputtypeid": 1, "data": {"PHONE": "2009"}}}"""));

            // The repeat answers 204, and its NAME Bob is not stored either, so the whole lead is
            // rejected, not just the repeated key.
            Assert.Equal(HttpStatusCode.NoContent, repeat.StatusCode);
            Assert.Equal(0L, _factory.Execute("SELECT count(*) FROM dbo.leaddata WHERE value = 'Bob'"));
            Assert.Equal(HttpStatusCode.OK, other.StatusCode);
            // PHONE 2009 is accepted because the earlier 2009 lead lies 31 days back.
            Assert.Equal(HttpStatusCode.OK, outsideWindow.StatusCode);
        }

        [Fact]
        public async Task AddStoresAListedAniUnderCampaign1()
        {
            // This lead is posted for campaign 2 with an ANI.
            var response = await _client.PostAsync("api/leadtracker/add", Json("""{"lead": {"campaignid": 2, "inputtypeid": 1, "data": {"ANI": "5490000000003", "PHONE": "3001"}}}"""));

            var id = int.Parse(await response.Content.ReadAsStringAsync());
            // The lead is expected stored under campaign 1, not the campaign 2 it was posted for.
            // Execute returns an int column as int, hence 1, not 1L.
            Assert.Equal(1, _factory.Execute("SELECT campaignid FROM dbo.leads WHERE leadid = $1", id));
        }

        [Fact]
        public async Task AddForACampaignWithoutConfigAnswersTheApiError()
        {
            // The seed has no campaign 99.
            var response = await _client.PostAsync("api/leadtracker/add", Json("""{"lead": {"campaignid": 99, "inputtypeid": 1, "data": {"PHONE": "4001"}}}"""));

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            // The error body carries isError true.
            Assert.True((bool)JObject.Parse(await response.Content.ReadAsStringAsync())["isError"]);
        }

        [Fact]
        public async Task TheBareRouteAnswersNotFound()
        {
            var response = await _client.GetAsync("api/leadtracker");

            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        }

        [Fact]
        public async Task ChangeStateStoresTheState()
        {
            // dbo.AddLead returns the new lead id, which is spliced into the JSON below.
            var id = _factory.Execute("SELECT dbo.AddLead(1, 1, localtimestamp)");

            var response = await _client.PostAsync("api/leadtracker/changestate", Json("""{"lead_id": """ + id + """, "state_lead_id": 3}"""));

            // The answer echoes the new state with error 0.
            Assert.Equal("""{"state_lead_id":3,"error":0}""", await response.Content.ReadAsStringAsync());
            Assert.Equal(3, _factory.Execute("SELECT stateleadid FROM dbo.leads WHERE leadid = $1", id));
        }

        [Fact]
        public async Task ChangeStateWithoutLeadIdAnswersState1WithTheError()
        {
            var response = await _client.PostAsync("api/leadtracker/changestate", Json("""{"state_lead_id": 3}"""));

            var result = JObject.Parse(await response.Content.ReadAsStringAsync());
            // Without lead_id the answer falls back to state 1, and the error comes as a string;
            // the status code is not checked.
            Assert.Equal(1, (int)result["state_lead_id"]);
            Assert.Equal(JTokenType.String, result["error"].Type);
        }

        [Fact]
        public async Task AddMailsTheLeadToEveryAddressOfTheCampaign()
        {
            var response = await _client.PostAsync("api/leadtracker/add", Json("""{"lead": {"campaignid": 3, "inputtypeid": 1, "data": {"EMAIL": "ann@example.com", "NAME": "Ann"}}}"""));

            var id = await response.Content.ReadAsStringAsync();
            // The queue holds mail from every test, so this one is found by a subject that
            // contains the new lead id.
            var mail = Assert.Single(_factory.Mail, m => (string)m["subject"] == "Nuevo Lead " + id + " ingresado en la campaña Avisos");
            // Both addresses of campaign 3 are expected in a single personalization.
            Assert.Equal(new[] { "a@example.com", "b@example.com" }, mail["personalizations"].Single()["to"].Select(to => (string)to["email"]));
            // The factory doesn't set the sender, so it comes from the program's own
            // configuration.
            Assert.Equal("leads@example.com LeadTracker", mail["from"]["email"] + " " + mail["from"]["name"]);
            // Each data key is expected in the body as a table cell, followed by its value in the
            // next cell.
            Assert.Contains("<td>EMAIL</td><td>ann@example.com</td>", (string)mail["content"][0]["value"]);
            Assert.Contains("<td>NAME</td><td>Ann</td>", (string)mail["content"][0]["value"]);
        }

        [Fact]
        public async Task AddMailsNothingForACampaignWithoutEmailNotifications()
        {
            // Campaign 1's address column is NULL in the seed.
            var response = await _client.PostAsync("api/leadtracker/add", Json("""{"lead": {"campaignid": 1, "inputtypeid": 1, "data": {"PHONE": "5001"}}}"""));

            var id = await response.Content.ReadAsStringAsync();
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The trailing space keeps lead 12 from matching the mail of lead 123.
            Assert.DoesNotContain(_factory.Mail, m => ((string)m["subject"]).StartsWith("Nuevo Lead " + id + " "));
        }

        [Fact]
        public async Task AddAnswers500WhenTheMailHostCantBeReachedAndStoresTheLeadAllTheSame()
        {
            // This builds a second host that differs only in the mail host, a port where the send
            // fails.
            var unreachable = _factory.WithWebHostBuilder(builder => builder.UseSetting("MailSettings:Host", "http://127.0.0.1:1"));

            var response = await unreachable.CreateClient().PostAsync("api/leadtracker/add", Json("""{"lead": {"campaignid": 3, "inputtypeid": 1, "data": {"EMAIL": "unmailed@example.com"}}}"""));

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            // The lead's data is expected stored even though the answer is 500.
            Assert.Equal(1L, _factory.Execute("SELECT count(*) FROM dbo.leaddata WHERE value = 'unmailed@example.com'"));
        }
    }
}
