// Stand-in for nopCommerce, the host program (not on NuGet): a store.
namespace Nop.Core.Domain.Stores;

public class Store : BaseEntity
{
    public string Name { get; set; }

    public string Url { get; set; }
}
