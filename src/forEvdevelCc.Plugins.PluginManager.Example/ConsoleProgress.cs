namespace forEvdevelCc.Plugins.PluginManager.Example;

/// <summary>Prints each download progress report on its own line, as it comes.</summary>
public sealed class ConsoleProgress : IProgress<(long bytesDownloaded, long totalBytes)>
{
    /// <summary>
    /// One line per report, and the plugin reports after every read, so large files print many
    /// lines; totalBytes is -1 while the length is unknown.
    /// </summary>
    public void Report((long bytesDownloaded, long totalBytes) value) =>
        Console.WriteLine($"  {value.bytesDownloaded} of {value.totalBytes} bytes");
}
