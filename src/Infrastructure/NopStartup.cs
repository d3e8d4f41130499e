/*
 * Adds the plugin's services to the dependency container at startup. Every service it adds gets
 * one instance per request scope, except the typed HTTP client. Configure adds nothing to the
 * request pipeline.
 */
using MelveVo.Plugin.Misc.XeroAccounting.Logger;
using MelveVo.Plugin.Misc.XeroAccounting.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.XeroAccounting.Infrastructure;

/// <summary>
/// Registers the plugin's services
/// </summary>
public class NopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        //the models are compiled with nullable annotations: a string left out of a form is not an error
        services.Configure<MvcOptions>(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true);
        // A factory builds the logger once per scope and reads showDebugInfo from
        // XeroAccountingSettings at that moment. A changed setting therefore reaches only loggers
        // built in later scopes.
        services.AddScoped(serviceProvider => new ZENDATRALogger(serviceProvider.GetRequiredService<ISettingService>().LoadSetting<XeroAccountingSettings>().showDebugInfo));
        services.AddScoped<LicenseServerClient>();
        services.AddScoped<TestDataPlugin>();
        services.AddScoped<IXeroAccountingStateService, XeroAccountingStateService>();
        services.AddScoped<IXeroLogService, XeroLogService>();
        services.AddScoped<IXeroOrderSyncService, XeroOrderSyncService>();
        services.AddScoped<IXeroTaxMappingService, XeroTaxMappingService>();
        services.AddScoped<XeroInvoiceBuilder>();
        // Registers XeroHttpClient as a typed client, so each resolve gets a new instance wrapping
        // an HttpClient whose handlers the factory pools.
        services.AddHttpClient<XeroHttpClient>();
        services.AddScoped<IXeroAccountingService, XeroAccountingService>();
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Startups are applied in ascending Order, so these registrations come after those of startups
    /// with lower values.
    /// </summary>
    public int Order => 3000;
}
