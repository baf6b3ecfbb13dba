// Stands in for SendGrid's mail API, which these machines can't reach: answers the send call that
// SendGridClient makes (POST /v3/mail/send) with 202, printing each message and appending its JSON
// as one line to outbox.jsonl in the folder that it runs from.
using System;
using System.IO;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SendGridStandIn
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var app = WebApplication.Create(args);
            app.MapPost("/v3/mail/send", async (HttpRequest request) =>
            {
                var message = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()).ToJsonString();
                Console.WriteLine(message);
                await File.AppendAllTextAsync("outbox.jsonl", message + "\n");
                return Results.Accepted();
            });
            app.Run();
        }
    }
}
