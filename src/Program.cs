/*
 * Builds and runs the web host. It registers the EF context on a connection picked by the
 * SqlServerStandIn setting, controllers with Newtonsoft JSON, a CORS policy that allows any
 * origin, method and header, the exception filter, and mail settings bound from configuration. It
 * then maps the controllers.
 */
using System.Data.Common;
using System.Data.SqlClient;
using LeadTracker.Data;
using LeadTracker.Filters;
using LeadTracker.Models.Entities;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SqlServerStandIn;

namespace LeadTracker
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var configuration = builder.Configuration;

            // One connection per context, owned and disposed by it. SqlServerStandIn runs the
            // procedures on PostgreSQL instead, on the same connection string.
            builder.Services.AddDbContext<LeadTrackerContext>(options =>
            {
                var connectionString = configuration.GetConnectionString("LeadTracker");
                // A missing SqlServerStandIn key reads as false and gives a real SqlConnection;
                // the tests set it to true.
                DbConnection connection = configuration.GetValue<bool>("SqlServerStandIn")
                    ? new SqlServerStandInConnection(connectionString)
                    : new SqlConnection(connectionString);
                options.UseSqlServer(connection, contextOwnsConnection: true);
            });
            builder.Services.AddControllers().AddNewtonsoftJson();
            builder.Services.AddCors(options => options.AddPolicy("CorsPolicy", policy => policy.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader()));
            builder.Services.AddScoped<ApiExceptionFilter>();
            // The test factory sets MailSettings:ApiKey and MailSettings:Host, which end up in
            // this section.
            builder.Services.Configure<MailSettings>(configuration.GetSection("MailSettings"));

            var app = builder.Build();
            app.UseCors();
            app.MapControllers();
            app.Run();
        }
    }
}
