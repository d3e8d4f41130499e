// Stand-in for nopCommerce, the host program (not on NuGet): static access to the application's services.
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

/// <summary>
/// Resolves services for code that cannot take them through its constructor.
/// </summary>
public class NopEngine
{
    /// <summary>
    /// The application's service provider; the host sets it once the services are built.
    /// </summary>
    public IServiceProvider ServiceProvider { get; set; }

    /// <summary>
    /// Resolves a service from the current request's scope when there is one, else from <see cref="ServiceProvider"/>.
    /// </summary>
    public T Resolve<T>() where T : class
    {
        if (ServiceProvider is null)
            throw new InvalidOperationException("EngineContext.Current.ServiceProvider has not been set by the host.");

        var provider = ServiceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? ServiceProvider;

        return provider.GetRequiredService<T>();
    }
}

public static class EngineContext
{
    public static NopEngine Current { get; } = new();
}
