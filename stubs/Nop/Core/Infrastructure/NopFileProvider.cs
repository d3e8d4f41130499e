// Stand-in for nopCommerce, the host program (not on NuGet): file paths relative to the application's content root.
using Microsoft.Extensions.Hosting;

namespace Nop.Core.Infrastructure;

public interface INopFileProvider
{
    /// <summary>
    /// Maps a virtual path ("~/folder/file") to a physical path under the application's content root.
    /// </summary>
    string MapPath(string path);

    /// <summary>
    /// The file name and extension of a path.
    /// </summary>
    string GetFileName(string path);
}

public class NopFileProvider : INopFileProvider
{
    private readonly string _root;

    public NopFileProvider(IHostEnvironment hostEnvironment)
    {
        _root = hostEnvironment.ContentRootPath;
    }

    public string MapPath(string path)
    {
        var relative = (path ?? string.Empty).Replace("~/", string.Empty).TrimStart('~', '/', '\\')
            .Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);

        return Path.Combine(_root, relative);
    }

    public string GetFileName(string path)
    {
        return Path.GetFileName(path);
    }
}
