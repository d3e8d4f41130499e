/*
 * Writes timestamped debug messages to one log file under the plugin's files folder, but only for
 * instances created with debug output turned on. All instances share a static cached path and a
 * static semaphore, so appends, clearing and reading of the file run one at a time. The path is
 * built once from PluginLog.SystemName and then reused. Before each append the folder is created
 * if needed, and an oversized file is deleted, so the log starts over instead of growing.
 */
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.XeroAccounting.Logger;

public class ZENDATRALogger
{
    private const long MaxFileSize = 10L * 1024 * 1024; // 10 MB

    /// <summary>
    /// Capacity one makes this a mutex held by every method that touches the file.
    /// </summary>
    private static readonly SemaphoreSlim sem = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Set on the first FilePath call and never reset.
    /// </summary>
    private static string filePath;

    private readonly bool showDebugInfo;

    private static string FilePath()
    {
        if (filePath == null)
        {
            // Example: a SystemName of "ZENDATRA-Misc.Sample" gives the folder "Sample".
            var folderName = PluginLog.SystemName.Replace("ZENDATRA-", string.Empty).Replace("Misc.", string.Empty);
            // A name that strips down to nothing falls back to a shared "Generic" folder.
            if (folderName.Length == 0)
            {
                folderName = "Generic";
            }
            filePath = EngineContext.Current.Resolve<INopFileProvider>()
                .MapPath("~/Plugins/Files/" + folderName + "/debug.log");
        }
        return filePath;
    }

    public ZENDATRALogger(bool showDebugInfo = false)
    {
        this.showDebugInfo = showDebugInfo;
    }

    public async Task LogMessageAsync(string message)
    {
        try
        {
            // Checked before waiting on the semaphore, so disabled loggers never contend for it.
            if (!showDebugInfo)
            {
                return;
            }
            message = $"{DateTime.Now}{Environment.NewLine}{message}{Environment.NewLine}{Environment.NewLine}";
            await sem.WaitAsync();
            try
            {
                var fileInfo = new System.IO.FileInfo(FilePath());
                fileInfo.Directory.Create();
                // The size is checked before writing, so the file can exceed 10 MB by the last
                // message; the whole log is then discarded, not trimmed.
                if (fileInfo.Exists && (fileInfo.Length > MaxFileSize))
                {
                    fileInfo.Delete();
                }
                // Append creates the file if it is missing, and FileShare.Read lets readers open
                // it during the write.
                using (var fs = new System.IO.FileStream(fileInfo.FullName, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.Read))
                using (var sw = new System.IO.StreamWriter(fs))
                {
                    await sw.WriteLineAsync(message);
                }
            }
            finally
            {
                sem.Release();
            }
        }
        catch
        {
            // Logging must never throw — swallow
        }
    }

    public void ClearLogFile()
    {
        // Blocks the calling thread, unlike the async waits in the other methods.
        sem.Wait();
        try
        {
            var fileInfo = new System.IO.FileInfo(FilePath());
            if (fileInfo.Exists)
            {
                fileInfo.Delete();
            }
        }
        catch
        {
            // swallow
        }
        finally
        {
            sem.Release();
        }
    }

    public string GetLogFilePath()
    {
        return FilePath();
    }

    /// <summary>
    /// Reads the entire log file into memory.
    /// Returns null when the file is missing or unreadable.
    /// </summary>
    public async Task<byte[]> ReadAllBytesAsync()
    {
        await sem.WaitAsync();
        try
        {
            var path = FilePath();
            // Null here and in the catch means callers cannot tell a missing file from a failed
            // read.
            if (!System.IO.File.Exists(path)) return null;
            return await System.IO.File.ReadAllBytesAsync(path);
        }
        catch
        {
            return null;
        }
        finally
        {
            sem.Release();
        }
    }
}
