/*
 * Runs the plugin's jobs end to end against an HttpListener that serves files from a temporary
 * directory. Each test writes a plugins.json manifest and payload files under repo/ there. It then
 * checks what the plugin writes into plugins/ under the app base directory. The constructor
 * empties plugins/, picks a free port, starts the listener and its serve loop, and points
 * FILMANCC_PLUGINS_BASE_URL at the repo folder. Dispose closes the listener, which ends the loop,
 * and deletes the server directory. Progress reports passed with this as the progress argument
 * collect in _reports through the explicit IProgress implementation.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace forEvdevelCc.Plugins.PluginManager.Tests;

/// <summary>
/// The plugin's jobs against a small HTTP server on 127.0.0.1. The server URL variable and
/// <c>plugins/</c> are process-wide, so these tests share one class and run one at a time.
/// </summary>
public sealed class PluginManagerPluginTests : IDisposable, IProgress<(long bytesDownloaded, long totalBytes)>
{
    private static readonly string PluginsDir = Path.Combine(AppPaths.BaseDir, "plugins");
    /// <summary>
    /// This sits one level above plugins/, where a "../Out.sbp" path would land. The install and
    /// update tests check that its "user file" content survives entries that use that name.
    /// </summary>
    private static readonly string OutsideFile = Path.Combine(AppPaths.BaseDir, "Out.sbp");

    private readonly string _serverDir = Directory.CreateTempSubdirectory().FullName;
    private readonly HttpListener _listener = new();
    private readonly List<(long bytesDownloaded, long totalBytes)> _reports = [];
    private readonly IPluginManagerPlugin _plugin = new PluginManagerPlugin();

    public PluginManagerPluginTests()
    {
        // xUnit builds a new instance for each test, so every test starts with an empty plugins/
        // folder.
        if (Directory.Exists(PluginsDir))
            Directory.Delete(PluginsDir, true);
        Directory.CreateDirectory(PluginsDir);

        // Binding to port 0 lets the system pick a free port. The probe is stopped so the
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(url);
        _listener.Start();
        // The serve loop is started without being awaited and runs until the listener closes.
        _ = ServeAsync();
        // The "repo" suffix matches Serve, which writes under _serverDir/repo. So a DLL named
        // A.sbp is expected at Base() + "/A.sbp".
        Environment.SetEnvironmentVariable("FILMANCC_PLUGINS_BASE_URL", url + "repo");
    }

    public void Dispose()
    {
        // Closing the listener makes the pending GetContextAsync throw. The serve loop catches
        // that and returns.
        _listener.Close();
        Directory.Delete(_serverDir, true);
    }

    void IProgress<(long bytesDownloaded, long totalBytes)>.Report((long bytesDownloaded, long totalBytes) value) =>
        _reports.Add(value);

    // ── Jobs ─────────────────────────────────────────────────────────

    [Fact]
    public void ListInstalled_ReadsAssemblyVersionAndJsonMetadata()
    {
        var assembly = typeof(PluginManagerPlugin).Assembly;
        // Real.sbp is a real assembly, so its version is expected to match the assembly version.
        File.Copy(assembly.Location, Local("Real.sbp"));
        // Meta.sbp is not an assembly, so its title, description and version are expected from
        // Meta.json, which shares its base name.
        File.WriteAllText(Local("Meta.sbp"), "not an assembly");
        File.WriteAllText(Local("Meta.json"), """{"displayName":"Meta Plugin","description":"Does things","version":"2.1"}""");

        var installed = _plugin.ListInstalledPlugins().ToDictionary(p => p.FileName);

        Assert.Equal(assembly.GetName().Version!.ToString(), installed["Real.sbp"].Version);
        var meta = installed["Meta.sbp"];
        Assert.Equal(("Meta Plugin", "Does things", "2.1"), (meta.Title, meta.Description, meta.Version));
    }

    [Fact]
    public async Task FetchAvailable_MapsEntriesAndSkipsThoseWithoutDll()
    {
        // The entry with no dll is dropped. The double space in extraFiles still yields exactly
        // two entries.
        Manifest(new { name = "A", dll = "A.sbp", size = 7, version = "1.0", extraFiles = "A.json  A.lang/pl.txt" }, new { name = "NoDll" });

        var a = Assert.Single(await _plugin.FetchAvailablePluginsAsync());

        Assert.Equal(("A", "A.sbp", 7L, "1.0"), (a.Name, a.DllFileName, a.Size, a.Version));
        Assert.Equal(Base() + "/A.sbp", a.DllUrl);
        Assert.Equal(["A.json", "A.lang/pl.txt"], a.ExtraFiles);

        // With no arguments, the manifest's plugins array is empty and the fetch returns an empty
        // list.
        Manifest();
        Assert.Empty(await _plugin.FetchAvailablePluginsAsync());
    }

    [Fact]
    public async Task Install_DownloadsDllAndExtrasWithProgress()
    {
        Serve("A.sbp", "plugin bytes");
        Serve("A.json", "{}");
        Serve("A.lang/pl.txt", "tekst");
        // Path.Combine resolves this to _serverDir/Out.sbp, and the request path /repo/../Out.sbp
        // maps to the same file. The failures asserted below therefore do not come from a 404.
        Serve("../Out.sbp", "server bytes");
        File.WriteAllText(OutsideFile, "user file");
        Manifest(
            new { name = "A", dll = "A.sbp", extraFiles = "A.json ../Out.sbp A.lang/pl.txt" },
            new { name = "Gone", dll = "Gone.sbp" },
            new { name = "Out", dll = "../Out.sbp" });
        var available = await _plugin.FetchAvailablePluginsAsync();

        Assert.Null(await _plugin.InstallPluginAsync(available[0], this));

        Assert.Equal("plugin bytes", File.ReadAllText(Local("A.sbp")));
        Assert.Equal("{}", File.ReadAllText(Local("A.json")));
        Assert.Equal("tekst", File.ReadAllText(Local("A.lang/pl.txt")));
        // "plugin bytes" is 12 characters, and the server sets ContentLength64 to 12. So the last
        // report is 12 of 12.
        Assert.Equal((12L, 12L), _reports[^1]);
        // Gone.sbp is never served, so its request gets a 404.
        Assert.StartsWith("Download failed", await _plugin.InstallPluginAsync(available[1]));
        // The entry whose dll is "../Out.sbp" is refused. The next line checks that the file above
        // plugins/ is untouched, which also covers A's "../Out.sbp" extra file.
        Assert.StartsWith("Install failed", await _plugin.InstallPluginAsync(available[2]));
        Assert.Equal("user file", File.ReadAllText(OutsideFile));
    }

    [Fact]
    public async Task Update_ReplacesFileAndRestoresItWhenDownloadFails()
    {
        File.WriteAllText(Local("A.sbp"), "old");
        Serve("A.sbp", "new bytes");
        Serve("../Out.sbp", "server bytes");
        File.WriteAllText(OutsideFile, "user file");
        Manifest(new { name = "A", dll = "A.sbp" }, new { name = "Out", dll = "../Out.sbp" });
        var available = await _plugin.FetchAvailablePluginsAsync();
        var installed = Assert.Single(_plugin.ListInstalledPlugins());

        Assert.Null(await _plugin.UpdatePluginAsync(installed, available[0], this));
        Assert.Equal("new bytes", File.ReadAllText(Local("A.sbp")));
        // A successful update leaves no A.sbp.bak behind.
        Assert.False(File.Exists(Local("A.sbp.bak")));
        Assert.StartsWith("Update failed", await _plugin.UpdatePluginAsync(installed, available[1]));
        Assert.Equal("user file", File.ReadAllText(OutsideFile));

        // With the server copy gone, the next download gets a 404. The installed file must still
        // read "new bytes" and no backup may remain.
        File.Delete(Path.Combine(_serverDir, "repo", "A.sbp"));
        Assert.StartsWith("Download failed", await _plugin.UpdatePluginAsync(installed, available[0]));
        Assert.Equal("new bytes", File.ReadAllText(Local("A.sbp")));
        Assert.False(File.Exists(Local("A.sbp.bak")));
    }

    [Fact]
    public void Remove_DeletesFileAndLangFolder()
    {
        File.WriteAllText(Local("A.sbp"), "x");
        Directory.CreateDirectory(Local("A.lang"));
        File.WriteAllText(Local("A.lang/pl.txt"), "x");
        var installed = Assert.Single(_plugin.ListInstalledPlugins());

        // Both A.sbp and its A.lang folder must be deleted, leaving plugins/ empty.
        Assert.Null(_plugin.RemovePlugin(installed));

        Assert.Empty(Directory.GetFileSystemEntries(PluginsDir));
        // A second remove with the same info reports that the file is not found.
        Assert.Equal("Plugin file not found.", _plugin.RemovePlugin(installed));
    }

    [Fact]
    public async Task CheckUpdates_ReportsSizeMismatchThenHigherVersion()
    {
        var assembly = typeof(PluginManagerPlugin).Assembly;
        var size = new FileInfo(assembly.Location).Length;
        var version = assembly.GetName().Version!.ToString();
        // Size.sbp is 3 bytes against a manifest size of 4, so it counts as an update. Newer.sbp
        // matches in size but is listed at 99.0. Same.sbp matches in both size and version, so it
        // is not reported.
        File.WriteAllText(Local("Size.sbp"), "abc");
        File.Copy(assembly.Location, Local("Newer.sbp"));
        File.Copy(assembly.Location, Local("Same.sbp"));
        Manifest(
            new { name = "Size", dll = "Size.sbp", size = 4 },
            new { name = "Newer", dll = "Newer.sbp", size, version = "99.0" },
            new { name = "Same", dll = "Same.sbp", size, version });

        var updates = await _plugin.CheckUpdatesAsync();

        // Ordering then reversing gives "Size.sbp", "Newer.sbp" whatever order CheckUpdatesAsync
        // returns.
        Assert.Equal(["Size.sbp", "Newer.sbp"], updates.Select(u => u.installed.FileName).Order().Reverse());
    }

    [Fact]
    public void Window_CallsReachTheHostWindowManager()
    {
        // Before a window manager is set, the geometry reads as all zeros.
        _plugin.GetWindowGeometry(out var x, out var y, out var width, out var height);
        Assert.Equal((0, 0, 0, 0), (x, y, width, height));

        _plugin.SetWindowManager(new HostWindowManager());
        _plugin.SetWindowSize(640, 480);
        _plugin.SetWindowPosition(10, 20);

        _plugin.GetWindowGeometry(out x, out y, out width, out height);
        Assert.Equal((10, 20, 640, 480), (x, y, width, height));
    }

    // ── Helpers ──────────────────────────────────────────────────────

    private static string Local(string relativePath) => Path.Combine(PluginsDir, relativePath);

    private static string Base() => Environment.GetEnvironmentVariable("FILMANCC_PLUGINS_BASE_URL")!;

    private void Serve(string relativePath, string content)
    {
        var path = Path.Combine(_serverDir, "repo", relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    /// <summary>
    /// Writes repo/plugins.json as an object with a version field and a plugins array holding the
    /// given entries.
    /// </summary>
    private void Manifest(params object[] plugins) =>
        Serve("plugins.json", JsonSerializer.Serialize(new { version = "1", plugins }));

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            // The leading slash is cut from the URL path, so /repo/A.sbp maps to
            // _serverDir/repo/A.sbp.
            var path = Path.Combine(_serverDir, context.Request.Url!.AbsolutePath[1..]);
            if (File.Exists(path))
            {
                var bytes = File.ReadAllBytes(path);
                // Setting the content length gives the client the total that progress reports use.
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes);
            }
            else
                context.Response.StatusCode = 404;
            // Closing each response ends that request before the loop waits for the next one.
            context.Response.Close();
        }
    }
}
