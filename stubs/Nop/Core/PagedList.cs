// Stand-in for nopCommerce, the host program (not on NuGet): one page of a longer list.
namespace Nop.Core;

public interface IPagedList<T> : IList<T>
{
    /// <summary>
    /// The number of items on all pages.
    /// </summary>
    int TotalCount { get; }

    bool HasNextPage { get; }
}

public class PagedList<T> : List<T>, IPagedList<T>
{
    /// <summary>
    /// Takes page <paramref name="pageIndex"/> (0-based) of <paramref name="pageSize"/> items out of <paramref name="source"/>.
    /// </summary>
    public PagedList(IList<T> source, int pageIndex, int pageSize)
    {
        pageSize = Math.Max(pageSize, 1);
        var skipped = Math.Min((long)Math.Max(pageIndex, 0) * pageSize, int.MaxValue);

        TotalCount = source.Count;
        HasNextPage = skipped + pageSize < TotalCount;

        AddRange(source.Skip((int)skipped).Take(pageSize));
    }

    public int TotalCount { get; }

    public bool HasNextPage { get; }
}
