namespace forEvdevelCc.Plugins.PluginManager;

/// <summary>Installs, updates and removes player plugins, and forwards window calls to the host.</summary>
public interface IPluginManagerPlugin : IPlugin
{
    List<InstalledPluginInfo> ListInstalledPlugins();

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

    Task<List<(InstalledPluginInfo installed, AvailablePluginInfo available)>> CheckUpdatesAsync(
        CancellationToken cancellationToken = default);

    // ── Window management ────────────────────────────────────────────

    void SetWindowManager(IWindowManager windowManager);
    IWindowManager? GetWindowManager();
    void SetWindowTitle(string title);
    void SetWindowSize(int width, int height);
    void SetWindowPosition(int x, int y);
    void CenterWindow();
    void SetWindowFullscreen(bool fullscreen);
    void SetWindowBordered(bool bordered);
    void SetWindowOpacity(float opacity);
    void ShowWindow();
    void HideWindow();
    void MinimizeWindow();
    void MaximizeWindow();
    void RestoreWindow();
    void GetWindowGeometry(out int x, out int y, out int width, out int height);
}
