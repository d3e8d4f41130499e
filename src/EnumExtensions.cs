using System.Text.RegularExpressions;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.XeroAccounting;

public static class EnumExtensions
{
    /// <summary>
    /// Get the text of an enum value: its resource "Enums.{type}.{value}", else its name in words
    /// </summary>
    public static string ToDescriptionLocalized<TEnum>(this TEnum value) where TEnum : struct, Enum
    {
        var resourceKey = $"Enums.{typeof(TEnum).FullName}.{value}";
        var text = EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(resourceKey).GetAwaiter().GetResult();

        return string.IsNullOrEmpty(text) || string.Equals(text, resourceKey, StringComparison.InvariantCultureIgnoreCase)
            ? Regex.Replace(value.ToString(), "(?<=[a-z])(?=[A-Z])", " ")
            : text;
    }
}
