// Stand-in for Xero's identity and Accounting API servers, which can't be reached from here.
// One app answers for login.xero.com, identity.xero.com and api.xero.com, on paths only.
// Settings (section "XeroStandIn"): SeedFile, DayLimit, MinuteLimit, AccessTokenLifetimeSeconds, RedirectUris.
using Microsoft.Extensions.DependencyInjection.Extensions;
using XeroStandIn;

var builder = WebApplication.CreateBuilder(args);
builder.Services.TryAddSingleton(TimeProvider.System);
builder.Services.AddSingleton<StandInState>();

var app = builder.Build();
app.Services.GetRequiredService<StandInState>();
app.MapIdentity();
app.MapAccounting();
app.Run();

public partial class Program
{
}
