/*
 * Integration tests that host the app in memory through WebApplicationFactory and call two throw
 * routes, expecting status 500 from each. Only the leadtracker route's body is checked: it must be
 * JSON with isError true and a message starting with a fixed text.
 */
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LeadTracker.Tests
{
    /// <summary>
    /// xUnit builds one factory for the class and shares it across both tests.
    /// </summary>
    public class ThrowTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly WebApplicationFactory<Program> _factory;

        public ThrowTests(WebApplicationFactory<Program> factory)
        {
            _factory = factory;
        }

        [Fact]
        public async Task LeadTrackerThrowAnswersApiError()
        {
            var response = await _factory.CreateClient().GetAsync("api/leadtracker/throw");

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            // A non-JSON body makes Parse throw, failing the test.
            var error = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.True((bool)error["isError"]);
            Assert.StartsWith("An unhandled error occurred.", (string)error["message"]);
        }

        [Fact]
        public async Task LeadThrowAnswers500()
        {
            var response = await _factory.CreateClient().GetAsync("api/lead/throw");

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        }
    }
}
