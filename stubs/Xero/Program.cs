// Stand-in for Xero's identity and Accounting API servers, which can't be reached from here.
// One app answers for login.xero.com, identity.xero.com and api.xero.com, on paths only.
// Settings (section "XeroStandIn"): SeedFile, DayLimit, MinuteLimit, AccessTokenLifetimeSeconds, RedirectUris.
using Microsoft.Extensions.DependencyInjection.Extensions;
using XeroStandIn;

var app = WebApplication.CreateBuilder(args).BuildStandIn();
app.Run();

public partial class Program
{
}

namespace XeroStandIn
{
    public static class StandInHost
    {
        /// <summary>
        /// Registers the stand-in's state, builds the app and maps the identity and Accounting API endpoints.
        /// </summary>
        public static WebApplication BuildStandIn(this WebApplicationBuilder builder)
        {
            builder.Services.TryAddSingleton(TimeProvider.System);
            builder.Services.AddSingleton<StandInState>();

            var app = builder.Build();
            app.Services.GetRequiredService<StandInState>();
            app.MapIdentity();
            app.MapAccounting();

            return app;
        }
    }
}
