/*
 * Exposes fixed identity values for the plugin: an integer release number, several name variants,
 * a folder name and a release date.
 */
using System;

namespace MelveVo.Plugin.Misc.XeroAccounting;

public static class PluginLog
{
    public const int ReleaseVersion = 101;

    public static string SystemName => @"MelveVo.Plugin.Misc.XeroAccounting";
    public static string SystemName2 => @"Xero Accounting";
    public static string SystemName2All => @"Misc.XeroAccounting";
    public static string SystemName3 => @"XeroAccounting";
    public static string Folder => @"XeroAccounting";

    /// <summary>
    /// Expression-bodied, so each read constructs a new DateTime value.
    /// </summary>
    public static DateTime NopCommerceReleaseDate => new(2025, 10, 20);
}
