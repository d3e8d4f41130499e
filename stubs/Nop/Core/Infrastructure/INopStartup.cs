// Stand-in for nopCommerce, the host program (not on NuGet): the start-up class the host finds in each plug-in.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

/// <summary>
/// The host creates every class that implements this, calls <see cref="ConfigureServices"/> while it registers
/// its services and <see cref="Configure"/> while it builds the request pipeline, both in <see cref="Order"/>.
/// </summary>
public interface INopStartup
{
    void ConfigureServices(IServiceCollection services, IConfiguration configuration);

    void Configure(IApplicationBuilder application);

    int Order { get; }
}
