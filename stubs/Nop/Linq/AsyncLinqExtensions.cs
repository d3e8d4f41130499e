// Stand-in for nopCommerce, the host program (not on NuGet): async LINQ helpers (FirstOrDefaultAsync, ToListAsync, SelectAwait), run in memory.
using System.Linq.Expressions;

namespace System.Linq;

public static class AsyncQueryableExtensions
{
    public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate)
    {
        return Task.FromResult(source.FirstOrDefault(predicate));
    }
}

public static class AsyncEnumerableExtensions
{
    public static Task<List<TSource>> ToListAsync<TSource>(this IEnumerable<TSource> source)
    {
        return Task.FromResult(source.ToList());
    }

    /// <summary>
    /// Projects each element with an asynchronous selector, one element after the other.
    /// </summary>
    public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, Task<TResult>> selector)
    {
        foreach (var item in source)
            yield return await selector(item);
    }
}
