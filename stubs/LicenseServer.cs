// Stand-in for the maker's licence server, which can't be reached from here:
// it answers every request with a refusal, so no licence or trial is ever granted.
namespace MelveVo.Plugin.Misc.XeroAccounting;

/// <summary>
/// Represents an answer of the licence server
/// </summary>
public record LicenseAnswer(bool Granted, DateTime? ValidUntilUtc, string Error);

/// <summary>
/// Asks the licence server about a serial number or a trial period for a store address
/// </summary>
public class LicenseServerClient
{
    public const string Refusal = "The licence server refused the request.";

    public virtual Task<LicenseAnswer> CheckSerialNumberAsync(string serialNumber, string storeUrl)
    {
        return Task.FromResult(new LicenseAnswer(false, null, Refusal));
    }

    public virtual Task<LicenseAnswer> CheckTrialAsync(string storeUrl)
    {
        return Task.FromResult(new LicenseAnswer(false, null, Refusal));
    }

    public virtual Task<LicenseAnswer> RenewTrialAsync(string storeUrl)
    {
        return Task.FromResult(new LicenseAnswer(false, null, Refusal));
    }
}
