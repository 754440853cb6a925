namespace forEvdevelCc.Plugins.PluginManager;

/// <summary>Installs, updates and removes player plugins, and forwards the window calls to the host's window manager.</summary>
public interface IPluginManagerPlugin : IPlugin, IWindowManager
{
    /// <summary>
    /// Returns an empty list when the plugins folder does not exist.
    /// </summary>
    List<InstalledPluginInfo> ListInstalledPlugins();

    /// <summary>
    /// Network and HTTP errors propagate as exceptions, unlike install, update and remove, which
    /// return error strings.
    /// </summary>
    Task<List<AvailablePluginInfo>> FetchAvailablePluginsAsync(CancellationToken cancellationToken = default);

    /// <summary>Returns null on success, else the error.</summary>
    Task<string?> InstallPluginAsync(
        AvailablePluginInfo plugin,
        IProgress<(long bytesDownloaded, long totalBytes)>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>Returns null on success, else the error.</summary>
    Task<string?> UpdatePluginAsync(
        InstalledPluginInfo installed,
        AvailablePluginInfo available,
        IProgress<(long bytesDownloaded, long totalBytes)>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>Returns null on success, else the error.</summary>
    string? RemovePlugin(InstalledPluginInfo plugin);

    /// <summary>
    /// Pairs each installed file with its server entry when the sizes differ or the server version
    /// is higher.
    /// </summary>
    Task<List<(InstalledPluginInfo installed, AvailablePluginInfo available)>> CheckUpdatesAsync(
        CancellationToken cancellationToken = default);

    // ── Window management ────────────────────────────────────────────

    void SetWindowManager(IWindowManager windowManager);
    /// <summary>
    /// Null until SetWindowManager is called.
    /// </summary>
    IWindowManager? GetWindowManager();
}
