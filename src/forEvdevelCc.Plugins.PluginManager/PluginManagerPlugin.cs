/*
 * Manages plugin files in a plugins folder under the application base directory, working from
 * local files and a remote plugins.json manifest. ListInstalledPlugins scans local .sbp files and
 * enriches them with their assembly version and sidecar .json metadata, while
 * FetchAvailablePluginsAsync reads the remote manifest and overlays any local metadata.
 * CheckUpdatesAsync joins the two lists, and install and update write files through
 * DownloadFileAsync using one shared static HttpClient, after IsInPluginsDir confirms each target
 * path. Install, update, remove and download report failure as a returned message and success as
 * null, but fetching the manifest lets HTTP and JSON exceptions escape. The class also forwards
 * window calls to an optional window manager.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using System.Reflection;

namespace forEvdevelCc.Plugins.PluginManager;

/// <summary>
/// The only per-instance state is the window manager reference; all plugin file and network work
/// uses static members, so instances share one HttpClient and one plugins folder.
/// </summary>
public sealed class PluginManagerPlugin : IPluginManagerPlugin
{
    // ── HTTP ─────────────────────────────────────────────────────────

    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(60),
    };

    /// <summary>
    /// Used when the environment variable read in FetchAvailablePluginsAsync is unset; any trailing
    /// slash is trimmed before URLs are built from it.
    /// </summary>
    private const string DefaultPluginsBaseUrl = "https://api.player-plugins.example/plugins";

    // ── IPlugin ──────────────────────────────────────────────────────

    public string Name => "Plugin Manager";
    public string Description => "Installs, updates, and removes player plugins from the server.";

    // ── Local plugins ────────────────────────────────────────────────

    private static string PluginsDir => Path.Combine(AppPaths.BaseDir, "plugins");

    /// <summary>Scans the local plugins directory for .sbp files without loading DLLs.</summary>
    public List<InstalledPluginInfo> ListInstalledPlugins()
    {
        // A missing plugins folder yields an empty list; this method never creates the folder.
        var result = new List<InstalledPluginInfo>();
        var dir = PluginsDir;
        if (!Directory.Exists(dir))
            return result;

        foreach (var sbpFile in Directory.GetFiles(dir, "*.sbp"))
        {
            var fileName = Path.GetFileName(sbpFile);
            var nameWithoutExt = Path.GetFileNameWithoutExtension(sbpFile);
            // Sidecar metadata shares the plugin's base name, so "foo.sbp" is paired with
            // "foo.json" in the same folder.
            var metaPath = Path.Combine(dir, nameWithoutExt + ".json");
            // Title starts as the bare file name and is replaced only by a non-blank displayName
            // from the sidecar.
            var info = new InstalledPluginInfo
            {
                FileName = fileName,
                FilePath = sbpFile,
                FileSize = new FileInfo(sbpFile).Length,
                LastModified = File.GetLastWriteTimeUtc(sbpFile),
                Title = nameWithoutExt,
            };

            // Try to read the AssemblyVersion from the DLL metadata without loading it
            try
            {
                // GetAssemblyName reads the assembly manifest without loading the file; a file
                // that is not a managed assembly throws, which is swallowed and leaves Version
                // null.
                info.Version = AssemblyName.GetAssemblyName(sbpFile).Version?.ToString();
            }
            catch { }

            // Pull title/description from client-side .json if available
            if (File.Exists(metaPath))
            {
                // Any read or parse failure keeps the file-system defaults instead of dropping the
                // plugin from the list.
                try
                {
                    var json = File.ReadAllText(metaPath);
                    var clientMeta = JsonSerializer.Deserialize<PluginMeta>(json, JsonOptions);
                    if (clientMeta != null)
                    {
                        if (!string.IsNullOrWhiteSpace(clientMeta.DisplayName)) info.Title = clientMeta.DisplayName;
                        // Unlike the other fields, Description is copied even when it is blank or
                        // absent.
                        info.Description = clientMeta.Description;
                        // A non-blank sidecar version takes precedence over the assembly version
                        // read above.
                        if (!string.IsNullOrWhiteSpace(clientMeta.Version)) info.Version = clientMeta.Version;
                        if (clientMeta.Year.HasValue) info.Year = clientMeta.Year;
                        if (!string.IsNullOrWhiteSpace(clientMeta.CreatedBy)) info.CreatedBy = clientMeta.CreatedBy;
                        if (!string.IsNullOrWhiteSpace(clientMeta.Category)) info.Category = clientMeta.Category;
                    }
                }
                catch { }
            }

            result.Add(info);
        }

        return result;
    }

    /// <summary>Fetches plugin list from server plugins.json entry point.</summary>
    public async Task<List<AvailablePluginInfo>> FetchAvailablePluginsAsync(
        CancellationToken cancellationToken = default)
    {
        var baseUrl = (Environment.GetEnvironmentVariable("FILMANCC_PLUGINS_BASE_URL") ?? DefaultPluginsBaseUrl)
            .TrimEnd('/');

        Console.Error.WriteLine($"[PluginManager] Pobieranie wtyczek z {baseUrl}/plugins.json ...");

        // A non-success status throws from EnsureSuccessStatusCode, and malformed JSON throws from
        // deserialization; neither is caught here, so callers such as CheckUpdatesAsync see the
        // exception.
        using var response = await HttpClient.GetAsync($"{baseUrl}/plugins.json", cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var manifest = await JsonSerializer.DeserializeAsync<PluginManifest>(stream, JsonOptions, cancellationToken);

        // A JSON null body, a missing "plugins" property, or an empty array all produce an empty
        // list.
        if (manifest?.Plugins == null || manifest.Plugins.Count == 0)
        {
            Console.Error.WriteLine("[PluginManager] plugins.json jest pusty lub nie zawiera wtyczek");
            return [];
        }

        var result = new List<AvailablePluginInfo>();

        foreach (var entry in manifest.Plugins)
        {
            var dllFile = entry.Dll ?? "";
            // Entries without a dll name are skipped because the download URL and file name are
            // built from it.
            if (string.IsNullOrWhiteSpace(dllFile)) continue;

            // With base ".../plugins" and dll "a.dll", DllUrl is ".../plugins/a.dll"; a missing
            // size becomes 0, which CheckUpdatesAsync treats as unknown, and extraFiles "a.sbp
            // a.json" splits into two names with the empty entry removed.
            var info = new AvailablePluginInfo
            {
                Name = entry.Name ?? "Unknown",
                DllFileName = dllFile,
                DllUrl = $"{baseUrl}/{dllFile}",
                Title = entry.Name ?? "Unknown",
                Size = entry.Size ?? 0,
                Version = entry.Version,
                Description = entry.Description,
                IsBeaver = entry.Beaver ?? false,
                ExtraFiles = string.IsNullOrWhiteSpace(entry.ExtraFiles)
                    ? []
                    : entry.ExtraFiles.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList(),
            };

            // Merge .json with metadata when the plugin is already installed
            var localJsonPath = Path.Combine(PluginsDir, $"{entry.Name}.json");
            // The local metadata file is located by the manifest name, not the dll name, and its
            // values override the server's.
            if (File.Exists(localJsonPath))
            {
                try
                {
                    var localMeta = JsonSerializer.Deserialize<PluginMeta>(File.ReadAllText(localJsonPath), JsonOptions);
                    if (localMeta != null)
                    {
                        if (!string.IsNullOrWhiteSpace(localMeta.DisplayName)) info.Title = localMeta.DisplayName;
                        if (!string.IsNullOrWhiteSpace(localMeta.Version)) info.Version = localMeta.Version;
                        // The local description replaces the server description even when the
                        // local one is null.
                        info.Description = localMeta.Description;
                        if (localMeta.Year.HasValue) info.Year = localMeta.Year;
                        if (!string.IsNullOrWhiteSpace(localMeta.CreatedBy)) info.CreatedBy = localMeta.CreatedBy;
                        if (!string.IsNullOrWhiteSpace(localMeta.Category)) info.Category = localMeta.Category;
                    }
                }
                catch { }
            }

            result.Add(info);
        }

        Console.Error.WriteLine($"[PluginManager] Pobrano {result.Count} wtyczek z serwera");
        return result;
    }

    /// <summary>Downloads the .dll and any extra files (.sbp, .json).</summary>
    public async Task<string?> InstallPluginAsync(
        AvailablePluginInfo plugin,
        IProgress<(long bytesDownloaded, long totalBytes)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            Directory.CreateDirectory(PluginsDir);

            // Download the main DLL
            var destInPlugins = Path.Combine(PluginsDir, plugin.DllFileName);
            // Path.Combine returns the second argument unchanged when it is rooted, and full-path
            // resolution collapses "..", so names such as "../x.dll" or an absolute path fail the
            // check. The trailing separator appended in IsInPluginsDir stops a sibling like
            // "plugins2" from passing as a prefix match, and the comparison is ordinal and
            // case-sensitive.
            if (!IsInPluginsDir(destInPlugins))
                return $"Install failed: '{plugin.DllFileName}' is outside the plugins folder.";
            // A failed main download returns at once, before any extra files are fetched; progress
            // is reported only for this file.
            var err = await DownloadFileAsync(plugin.DllUrl, destInPlugins, progress, cancellationToken);
            if (err != null) return err;

            // Download extras (.sbp, .json)
            foreach (var extra in plugin.ExtraFiles)
            {
                // The extra URL swaps the dll name inside the main URL, so ".../plugins/a.dll"
                // with extra "a.sbp" becomes ".../plugins/a.sbp".
                var extraUrl = plugin.DllUrl.Replace(plugin.DllFileName, extra);
                var extraDest = Path.Combine(PluginsDir, extra);
                if (!IsInPluginsDir(extraDest))
                {
                    Console.Error.WriteLine($"[PluginManager] Pominięto dodatkowy plik spoza katalogu wtyczek: '{extra}'");
                    continue;
                }
                // An extra name may contain subfolders, such as "a.lang/en.json", so its parent
                // folder is created first.
                var extraDir = Path.GetDirectoryName(extraDest);
                if (!string.IsNullOrWhiteSpace(extraDir))
                    Directory.CreateDirectory(extraDir);
                // A failed extra is only logged; the install still returns null (success) once the
                // main file is in place.
                err = await DownloadFileAsync(extraUrl, extraDest, null, cancellationToken);
                if (err != null)
                    Console.Error.WriteLine($"[PluginManager] Nie powiodło się pobranie dodatkowego pliku '{extra}': {err}");
            }

            Console.Error.WriteLine($"[PluginManager] Zainstalowano: {plugin.Name} ({plugin.DllFileName})");
            return null;
        }
        catch (Exception ex)
        {
            // Exceptions outside DownloadFileAsync, such as a failure creating the plugins folder,
            // are turned into a message rather than thrown.
            return $"Install failed: {ex.Message}";
        }
    }

    /// <summary>Replaces the installed .dll with the server version.</summary>
    public async Task<string?> UpdatePluginAsync(
        InstalledPluginInfo installed,
        AvailablePluginInfo available,
        IProgress<(long bytesDownloaded, long totalBytes)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The target path comes from the server entry's dll name, checked with the same
            // containment rule as install.
            var dllPath = Path.Combine(PluginsDir, available.DllFileName);
            if (!IsInPluginsDir(dllPath))
                return $"Update failed: '{available.DllFileName}' is outside the plugins folder.";
            // The backup sits beside the dll, so "a.dll" is copied to "a.dll.bak", replacing any
            // earlier backup.
            var backupPath = dllPath + ".bak";
            // Backup existing DLL (only if installed)
            if (File.Exists(dllPath))
                File.Copy(dllPath, backupPath, overwrite: true);

            // DownloadFileAsync truncates the target with File.Create, so a failed download can
            // leave a partial file; the backup is moved back over it with overwrite.
            var err = await DownloadFileAsync(available.DllUrl, dllPath, progress, cancellationToken);
            if (err != null)
            {
                // Restore backup
                if (File.Exists(backupPath))
                    File.Move(backupPath, dllPath, overwrite: true);
                // When there was no existing dll, nothing is restored and the download error is
                // returned as is.
                return err;
            }

            // Remove backup on success
            if (File.Exists(backupPath))
                File.Delete(backupPath);

            Console.Error.WriteLine($"[PluginManager] Zaktualizowano: {available.Name} ({available.DllFileName})");
            return null;
        }
        catch (Exception ex)
        {
            return $"Update failed: {ex.Message}";
        }
    }

    /// <summary>Removes the plugin .sbp file from disk.</summary>
    public string? RemovePlugin(InstalledPluginInfo plugin)
    {
        try
        {
            // A missing file returns a message instead of throwing from File.Delete.
            if (!File.Exists(plugin.FilePath))
                return "Plugin file not found.";

            File.Delete(plugin.FilePath);

            // Remove associated .lang directory alongside the plugin
            var dir = Path.GetDirectoryName(plugin.FilePath) ?? PluginsDir;
            // A plugin "a.sbp" also has its "a.lang" folder deleted recursively if it exists
            // beside the file.
            var nameWithoutExt = Path.GetFileNameWithoutExtension(plugin.FileName);
            var langPath = Path.Combine(dir, $"{nameWithoutExt}.lang");
            if (Directory.Exists(langPath))
                Directory.Delete(langPath, true);

            Console.Error.WriteLine($"[PluginManager] Usunięto: {plugin.FileName}");
            return null;
        }
        catch (Exception ex)
        {
            return $"Remove failed: {ex.Message}";
        }
    }

    // -- Window management -------------------------------------------------

    private IWindowManager? _windowManager;

    /// <summary>
    /// Until a manager is set, every window method below does nothing because of the
    /// null-conditional calls.
    /// </summary>
    public void SetWindowManager(IWindowManager windowManager)
    {
        _windowManager = windowManager;
    }

    public IWindowManager? GetWindowManager() => _windowManager;

    public void SetWindowTitle(string title) => _windowManager?.SetWindowTitle(title);
    public void SetWindowSize(int width, int height) => _windowManager?.SetWindowSize(width, height);
    public void SetWindowPosition(int x, int y) => _windowManager?.SetWindowPosition(x, y);
    public void CenterWindow() => _windowManager?.CenterWindow();
    public void SetWindowFullscreen(bool fullscreen) => _windowManager?.SetWindowFullscreen(fullscreen);
    public void SetWindowBordered(bool bordered) => _windowManager?.SetWindowBordered(bordered);
    public void SetWindowOpacity(float opacity) => _windowManager?.SetWindowOpacity(opacity);
    public void ShowWindow() => _windowManager?.ShowWindow();
    public void HideWindow() => _windowManager?.HideWindow();
    public void MinimizeWindow() => _windowManager?.MinimizeWindow();
    public void MaximizeWindow() => _windowManager?.MaximizeWindow();
    public void RestoreWindow() => _windowManager?.RestoreWindow();
    public void GetWindowGeometry(out int x, out int y, out int width, out int height)
    {
        // Without a manager, all four geometry values come back as 0.
        if (_windowManager != null)
            _windowManager.GetWindowGeometry(out x, out y, out width, out height);
        else
            x = y = width = height = 0;
    }

    /// <summary>Compares installed vs available; returns mismatches.</summary>
    public async Task<List<(InstalledPluginInfo installed, AvailablePluginInfo available)>> CheckUpdatesAsync(
        CancellationToken cancellationToken = default)
    {
        // The local scan runs first; the remote fetch that follows can throw, and that exception
        // is not caught here.
        var installed = ListInstalledPlugins();
        var available = await FetchAvailablePluginsAsync(cancellationToken);

        var updates = new List<(InstalledPluginInfo, AvailablePluginInfo)>();
        foreach (var inst in installed)
        {
            // Matching is by file name, case-insensitive, taking the first server entry that
            // matches.
            var avail = available.FirstOrDefault(a =>
                string.Equals(a.DllFileName, inst.FileName, StringComparison.OrdinalIgnoreCase));
            if (avail == null) continue;

            // Compare by size (primary reliable indicator)
            if (avail.Size > 0 && inst.FileSize > 0 && avail.Size != inst.FileSize)
            {
                // A size difference in either direction counts as an update, for example 10240
                // bytes installed against 10752 on the server, and the version check is then
                // skipped.
                updates.Add((inst, avail));
                continue;
            }

            // Compare Version string (secondary)
            if (!string.IsNullOrWhiteSpace(avail.Version) && !string.IsNullOrWhiteSpace(inst.Version))
            {
                // Versions only count when the server version is strictly higher; components
                // compare numerically, so "1.10" beats "1.9", and a string that fails to parse,
                // such as "1.2-beta", leaves the plugin out.
                if (Version.TryParse(avail.Version, out var vAvail) &&
                    Version.TryParse(inst.Version, out var vInst) &&
                    vAvail > vInst)
                {
                    updates.Add((inst, avail));
                    continue;
                }
            }
        }

        return updates;
    }

    // ── Helpers ──────────────────────────────────────────────────────

    /// <summary>True when <paramref name="path"/> resolves to a place inside the plugins directory.</summary>
    private static bool IsInPluginsDir(string path) =>
        Path.GetFullPath(path).StartsWith(Path.GetFullPath(PluginsDir) + Path.DirectorySeparatorChar, StringComparison.Ordinal);

    /// <summary>
    /// Streams one URL to a file and returns null on success or a "Download failed" message on any
    /// exception, including cancellation.
    /// </summary>
    private static async Task<string?> DownloadFileAsync(
        string url,
        string destinationPath,
        IProgress<(long bytesDownloaded, long totalBytes)>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // instead of being buffered in memory first.
            using var response = await HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            // ContentLength is null when the server sends no length header.
            var totalBytes = response.Content.Headers.ContentLength;

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            // File.Create replaces any existing file at the destination.
            await using var destination = File.Create(destinationPath);

            // Without a progress sink, a single stream copy is enough.
            if (progress == null)
            {
                await source.CopyToAsync(destination, cancellationToken);
                return null;
            }

            var buffer = new byte[81920];
            long downloaded = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                downloaded += read;
                // While the total is unknown, -1 is reported as the total.
                progress.Report((downloaded, totalBytes ?? -1));
            }

            // The closing report uses the byte count as the total when the length is unknown, for
            // example (5000, 5000), so the consumer always sees a completed ratio.
            progress.Report((downloaded, totalBytes ?? downloaded));
            return null;
        }
        catch (Exception ex)
        {
            return $"Download failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Case-insensitive matching is enabled, although the types below also name each JSON property
    /// explicitly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Top-level shape of plugins.json: a version string and a "plugins" array.
    /// </summary>
    private sealed class PluginManifest
    {
        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("plugins")]
        public List<ManifestPluginEntry>? Plugins { get; set; }
    }

    /// <summary>
    /// One manifest entry; extraFiles arrives as a single space-separated string, split in
    /// FetchAvailablePluginsAsync.
    /// </summary>
    private sealed class ManifestPluginEntry
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("dll")]
        public string? Dll { get; set; }

        [JsonPropertyName("size")]
        public long? Size { get; set; }

        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("extraFiles")]
        public string? ExtraFiles { get; set; }

        [JsonPropertyName("beaver")]
        public bool? Beaver { get; set; }
    }

    /// <summary>Local .json metadata (client-side fallback for installed plugins).</summary>
    private sealed class PluginMeta
    {
        [JsonPropertyName("displayName")]
        public string? DisplayName { get; set; }

        [JsonPropertyName("title")]
        public string? Title { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("year")]
        public int? Year { get; set; }

        [JsonPropertyName("createdBy")]
        public string? CreatedBy { get; set; }

        [JsonPropertyName("category")]
        public string? Category { get; set; }

        [JsonPropertyName("createdAt")]
        public string? CreatedAt { get; set; }
    }
}
