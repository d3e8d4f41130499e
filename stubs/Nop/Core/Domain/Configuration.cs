// Stand-in for nopCommerce, the host program (not on NuGet): one stored setting.
namespace Nop.Core.Domain.Configuration;

/// <summary>
/// A setting value for one store (<see cref="StoreId"/> 0 is the value shared by all stores).
/// </summary>
public class Setting : BaseEntity
{
    public string Name { get; set; }

    public string Value { get; set; }

    public int StoreId { get; set; }
}
