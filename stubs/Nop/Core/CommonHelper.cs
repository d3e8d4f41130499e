// Stand-in for nopCommerce, the host program (not on NuGet): common string helpers and MIME type names.
namespace Nop.Core;

public static class CommonHelper
{
    /// <summary>
    /// Cuts a string down to at most <paramref name="maxLength"/> characters; null and short strings come back unchanged.
    /// </summary>
    public static string EnsureMaximumLength(string str, int maxLength)
    {
        if (string.IsNullOrEmpty(str) || str.Length <= maxLength)
            return str;

        return str[..Math.Max(0, maxLength)];
    }
}

public static class MimeTypes
{
    public const string TextPlain = "text/plain";
}
