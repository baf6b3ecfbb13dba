using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace LeadTracker.Tests
{
    /// <summary>
    /// xUnit gives each class marked [Collection("Database")] the same DatabaseFactory and runs
    /// those classes one after another, not in parallel.
    /// </summary>
    [CollectionDefinition("Database")]
    public class DatabaseCollection : ICollectionFixture<DatabaseFactory>
    {
    }

    /// <summary>
    /// The program's own start on the SQL Server stand-in, on a fresh schema (stubs/db.sh
    /// leadtracker_test makes the database), with SendGrid's send calls taken on a listener here.
    /// </summary>
    public class DatabaseFactory : WebApplicationFactory<Program>
    {
        public const string ConnectionString = "Host=localhost;Username=leadtracker;Password=leadtracker;Database=leadtracker_test";

        private readonly HttpListener _mailListener = new HttpListener();

        public DatabaseFactory()
        {
            // Campaign 4's leads straddle December 2026 by a minute at each end (101 and 104 fall
            // outside, 102 and 103 inside). Campaign 3 holds two addresses split by "; ", which
            // the mail code splits and trims.
            Execute(File.ReadAllText("Schema.sql") + """
                INSERT INTO dbo.clients VALUES (1, 'Demo'), (2, 'Otro');
                INSERT INTO dbo.users (username, password, clientid) VALUES ('demo', 'demo', 1);
                INSERT INTO dbo.campaigns VALUES (1, 1, 'General', 'PHONE', 30, NULL), (2, 1, 'Ventas', 'EMAIL', 30, NULL),
                    (3, 2, 'Avisos', 'EMAIL', 30, 'a@example.com; b@example.com'), (4, 2, 'Archivo', 'PHONE', 30, NULL);
                INSERT INTO dbo.leads (leadid, campaignid, inputtypeid, date) VALUES
                    (101, 4, 1, '2026-11-30 23:59'), (102, 4, 1, '2026-12-01 00:00'), (103, 4, 2, '2026-12-31 23:59'), (104, 4, 1, '2027-01-01 00:00');
                INSERT INTO dbo.leaddata (leadid, key, value) VALUES (101, 'NAME', 'Before'), (102, 'NAME', 'First'), (103, 'NAME', 'Doe, "Jr"'), (104, 'NAME', 'After');
                """);

            // Port 0 makes the OS choose a free port; the probe is released so that HttpListener
            // can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            MailHost = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener prefixes must end in '/'.
            _mailListener.Prefixes.Add(MailHost + "/");
            _mailListener.Start();
            // The loop is not awaited and runs for as long as the fixture lives.
            Task.Run(TakeMail);
        }

        /// <summary>
        /// This is set before ConfigureWebHost runs, because the host is built only at the first
        /// CreateClient.
        /// </summary>
        public string MailHost { get; }

        /// <summary>
        /// Entries are never removed, so the queue holds mail from every test; tests pick out their
        /// own by subject.
        /// </summary>
        public ConcurrentQueue<JObject> Mail { get; } = new ConcurrentQueue<JObject>();

        public static StringContent Json(string json) => new StringContent(json, Encoding.UTF8, "application/json");

        /// <summary>
        /// The values bind positionally to $1, $2, and so on. The result is the first column of the
        /// first row, so count(*) comes back as a long and an int column as an int.
        /// </summary>
        public object Execute(string sql, params object[] values)
        {
            using (var connection = new NpgsqlConnection(ConnectionString))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                foreach (var value in values)
                    command.Parameters.Add(new NpgsqlParameter { Value = value });
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseSetting("SqlServerStandIn", "true");
            builder.UseSetting("ConnectionStrings:LeadTracker", ConnectionString);
            builder.UseSetting("MailSettings:ApiKey", "test-key");
            builder.UseSetting("MailSettings:Host", MailHost);
        }

        private async Task TakeMail()
        {
            while (true)
            {
                // Each body is parsed as JSON and queued, then answered with 202, the status
                // SendGrid returns for an accepted send.
                var context = await _mailListener.GetContextAsync();
                using (var reader = new StreamReader(context.Request.InputStream))
                    Mail.Enqueue(JObject.Parse(await reader.ReadToEndAsync()));
                context.Response.StatusCode = 202;
                context.Response.Close();
            }
        }
    }
}
