// Stand-in for nopCommerce, the host program (not on NuGet): plug-ins, their descriptors and the plug-in service.
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Services.Plugins;

public enum LoadPluginsMode
{
    All,
    InstalledOnly,
    NotInstalledOnly
}

/// <summary>
/// What the host knows about a plug-in; the host registers one descriptor per plug-in.
/// </summary>
public class PluginDescriptor
{
    public string SystemName { get; set; }

    public string FriendlyName { get; set; }

    public bool Installed { get; set; }

    /// <summary>
    /// The plug-in class.
    /// </summary>
    public Type PluginType { get; set; }

    internal bool Matches<TPlugin>(LoadPluginsMode loadMode) where TPlugin : class, IPlugin
    {
        return PluginType is not null && typeof(TPlugin).IsAssignableFrom(PluginType) && loadMode switch
        {
            LoadPluginsMode.InstalledOnly => Installed,
            LoadPluginsMode.NotInstalledOnly => !Installed,
            _ => true
        };
    }

    /// <summary>
    /// The plug-in object, taken from the service provider or created with its constructor's services.
    /// </summary>
    internal TPlugin Instance<TPlugin>(IServiceProvider serviceProvider) where TPlugin : class, IPlugin
    {
        var plugin = (TPlugin)ActivatorUtilities.GetServiceOrCreateInstance(serviceProvider, PluginType);
        plugin.PluginDescriptor = this;

        return plugin;
    }
}

public interface IPlugin
{
    PluginDescriptor PluginDescriptor { get; set; }
}

/// <summary>
/// A plug-in that fits no other group.
/// </summary>
public interface IMiscPlugin : IPlugin
{
}

public abstract class BasePlugin : IPlugin
{
    public virtual PluginDescriptor PluginDescriptor { get; set; }

    /// <summary>
    /// The address of the plug-in's settings page, or null when it has none.
    /// </summary>
    public virtual string GetConfigurationPageUrl()
    {
        return null;
    }

    /// <summary>
    /// Called by the host after it has run the plug-in's migrations.
    /// </summary>
    public virtual Task InstallAsync()
    {
        return Task.CompletedTask;
    }

    public virtual Task UninstallAsync()
    {
        return Task.CompletedTask;
    }
}

public interface IPluginService
{
    /// <summary>
    /// The descriptor of the plug-in with that system name whose class is a <typeparamref name="TPlugin"/>, or null.
    /// </summary>
    Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly)
        where TPlugin : class, IPlugin;
}

/// <summary>
/// Answers from the <see cref="PluginDescriptor"/>s registered in the service provider.
/// </summary>
public class PluginService : IPluginService
{
    private readonly IEnumerable<PluginDescriptor> _pluginDescriptors;

    public PluginService(IEnumerable<PluginDescriptor> pluginDescriptors)
    {
        _pluginDescriptors = pluginDescriptors;
    }

    public Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly)
        where TPlugin : class, IPlugin
    {
        return Task.FromResult(_pluginDescriptors.FirstOrDefault(descriptor =>
            string.Equals(descriptor.SystemName, systemName, StringComparison.OrdinalIgnoreCase) && descriptor.Matches<TPlugin>(loadMode)));
    }
}
