// Stand-in for nopCommerce, the host program (not on NuGet): payment method plug-ins and their manager.
using Nop.Services.Plugins;

namespace Nop.Services.Payments;

public interface IPaymentMethod : IPlugin
{
}

public interface IPaymentPluginManager
{
    /// <summary>
    /// The installed payment method plug-ins.
    /// </summary>
    Task<IList<IPaymentMethod>> LoadAllPluginsAsync();

    /// <summary>
    /// The installed payment method plug-in with that system name, or null.
    /// </summary>
    Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName);
}

/// <summary>
/// Loads the payment method plug-ins from the <see cref="PluginDescriptor"/>s registered in the service provider.
/// </summary>
public class PaymentPluginManager : IPaymentPluginManager
{
    private readonly IEnumerable<PluginDescriptor> _pluginDescriptors;
    private readonly IServiceProvider _serviceProvider;

    public PaymentPluginManager(IEnumerable<PluginDescriptor> pluginDescriptors, IServiceProvider serviceProvider)
    {
        _pluginDescriptors = pluginDescriptors;
        _serviceProvider = serviceProvider;
    }

    public Task<IList<IPaymentMethod>> LoadAllPluginsAsync()
    {
        IList<IPaymentMethod> plugins = _pluginDescriptors
            .Where(descriptor => descriptor.Matches<IPaymentMethod>(LoadPluginsMode.InstalledOnly))
            .Select(descriptor => descriptor.Instance<IPaymentMethod>(_serviceProvider))
            .ToList();

        return Task.FromResult(plugins);
    }

    public Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName)
    {
        var descriptor = _pluginDescriptors.FirstOrDefault(descriptor =>
            string.Equals(descriptor.SystemName, systemName, StringComparison.OrdinalIgnoreCase)
            && descriptor.Matches<IPaymentMethod>(LoadPluginsMode.InstalledOnly));

        return Task.FromResult(descriptor?.Instance<IPaymentMethod>(_serviceProvider));
    }
}
