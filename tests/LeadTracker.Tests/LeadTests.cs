/*
 * Checks the api/lead routes end to end against the factory's seed data. Each test posts JSON and
 * compares the answer with the rows that data should select.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static LeadTracker.Tests.DatabaseFactory;

namespace LeadTracker.Tests
{
    [Collection("Database")]
    public class LeadTests
    {
        /// <summary>
        /// The range ends on a date with no time, yet lead 103 at 23:59 on the 31st is expected, so
        /// the last day counts in full.
        /// </summary>
        private const string December = """{"campaignid": 4, "datefrom": "2026-12-01", "dateto": "2026-12-31"}""";

        private readonly HttpClient _client;

        public LeadTests(DatabaseFactory factory)
        {
            _client = factory.CreateClient();
        }

        /// <summary>
        /// Returns the body whatever the status code is.
        /// </summary>
        private async Task<string> Post(string path, string json)
        {
            return await (await _client.PostAsync(path, Json(json))).Content.ReadAsStringAsync();
        }

        [Fact]
        public async Task GetUserAnswersTheUserOnlyForTheRightPassword()
        {
            // Single fails unless exactly one row comes back.
            var user = JArray.Parse(await Post("api/lead/getuser", """{"username": "demo", "password": "demo"}""")).Single();
            var wrongPassword = JArray.Parse(await Post("api/lead/getuser", """{"username": "demo", "password": "nope"}"""));

            Assert.Equal("demo 1", user["username"] + " " + user["clientid"]);
            Assert.Empty(wrongPassword);
        }

        [Fact]
        public async Task GetCampaignsAnswersTheClientsCampaigns()
        {
            var campaigns = JArray.Parse(await Post("api/lead/getcampaigns/1", ""));

            // Client 1 owns campaigns 1 and 2; campaigns 3 and 4 belong to client 2.
            Assert.Equal(new[] { "1 General", "2 Ventas" }, campaigns.Select(c => c["campaignid"] + " " + c["campaign"]));
        }

        [Fact]
        public async Task GetLeadsAnswersTheLeadsOnTheDaysOfTheRangeOnly()
        {
            var leads = JArray.Parse(await Post("api/lead/getleads", December));

            Assert.Equal(new[] { "102 NAME First", "103 NAME Doe, \"Jr\"" }, leads.Select(l => l["leadid"] + " " + l["key"] + " " + l["value"]));
        }

        [Fact]
        public async Task GetLeadsCsvAnswersAHeaderAndALinePerRowQuotingWhereNeeded()
        {
            var csv = await Post("api/lead/getleadscsv", December);

            // Lead 102 sits exactly on the start. IDTRX is empty because it is DBNull. Lead 103's
            // value is quoted with its quotes doubled, and the last "" appears because the final
            // line also ends in a newline.
            Assert.Equal(new[]
            {
                "LEADID,DATE,INPUTTYPEID,IDTRX,STATELEADID,KEY,VALUE",
                "102,12/01/2026 00:00:00,1,,1,NAME,First",
                "103,12/31/2026 23:59:00,2,,1,NAME,\"Doe, \"\"Jr\"\"\"",
                ""
            }, csv.Split(Environment.NewLine));
        }
    }
}
