// Stand-in for the game's web backend and account server (login.example, games.example, games.portal.example, portal.example).
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BackendStandIn
{
    /// <summary>
    /// Routes by path alone, since the game's hosts are all replaced by one address. Data lives in
    /// memory, one set per built application.
    /// </summary>
    public static class BackendServer
    {
        /// <summary>The last 2FA code printed on the console (the e-mail stand-in).</summary>
        public static string LastTwoFactorCode { get; internal set; }

        /// <summary>The last password reset link printed on the console.</summary>
        public static string LastResetLink { get; internal set; }

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            {
                builder.WebHost.UseUrls("http://127.0.0.1:5080");
            }
            // The game reads the keys as written (snake_case, "Damage"), so no naming policy.
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);

            WebApplication app = builder.Build();
            Accounts accounts = new Accounts();
            accounts.Map(app);
            new Shop(accounts).Map(app);

            app.MapGet("/crime-city/php/serverlist.php", () => Results.Json(new
            {
                ip = app.Configuration["GameServer:Ip"] ?? "127.0.0.1",
                port = app.Configuration.GetValue("GameServer:Port", 7777)
            }));

            app.Lifetime.ApplicationStarted.Register(() =>
                Console.WriteLine("Backend stand-in listening on " + string.Join(", ", app.Urls)));
            return app;
        }

        /// <summary>The game posts WWWForm bodies; anything else reads as an empty form.</summary>
        internal static async Task<IFormCollection> ReadForm(HttpRequest request)
        {
            return request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
        }
    }
}
