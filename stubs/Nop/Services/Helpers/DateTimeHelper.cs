// Stand-in for nopCommerce, the host program (not on NuGet): time zone conversions.
namespace Nop.Services.Helpers;

public interface IDateTimeHelper
{
    /// <summary>
    /// The store's time zone (the machine's local time zone here).
    /// </summary>
    TimeZoneInfo DefaultStoreTimeZone { get; }

    /// <summary>
    /// Converts a moment given in <paramref name="sourceTimeZone"/> to <paramref name="destinationTimeZone"/>.
    /// </summary>
    DateTime ConvertToUserTime(DateTime dt, TimeZoneInfo sourceTimeZone, TimeZoneInfo destinationTimeZone);
}

public class DateTimeHelper : IDateTimeHelper
{
    public TimeZoneInfo DefaultStoreTimeZone => TimeZoneInfo.Local;

    public DateTime ConvertToUserTime(DateTime dt, TimeZoneInfo sourceTimeZone, TimeZoneInfo destinationTimeZone)
    {
        return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), sourceTimeZone, destinationTimeZone);
    }
}
