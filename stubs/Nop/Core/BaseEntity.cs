// Stand-in for nopCommerce, the host program (not on NuGet): the base class of every stored entity.
namespace Nop.Core;

/// <summary>
/// An entity kept in a repository, identified by its <see cref="Id"/>.
/// </summary>
public abstract class BaseEntity
{
    public int Id { get; set; }
}
