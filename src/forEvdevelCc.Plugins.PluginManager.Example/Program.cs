/*
 * Runs one console command against the plugin manager and exits with a code. Main creates the
 * plugin, gives it a host window manager and prints its name and description. RunAsync then
 * matches the argument array to a single command. Install and update look up their server entry by
 * name through FindAvailableAsync. Update and remove look up an installed file through
 * FindInstalled. Both lookups print a message and return null when nothing matches. Report turns
 * the plugin's null-or-error string into a printed line and an exit code. Exit codes: 0 for
 * success, 1 for failure or a caught exception, 2 for a command that is not recognised.
 */
namespace forEvdevelCc.Plugins.PluginManager.Example;

/// <summary>Does the player's part: creates the plugin, hands it the window and runs one job per command.</summary>
public static class Program
{
    private const string Usage = """
        Usage: forEvdevelCc.Plugins.PluginManager.Example COMMAND
          list                           installed plugins
          available                      plugins on the server
          install NAME                   install the server plugin NAME
          update NAME                    update the installed file of the server plugin NAME
          check                          installed plugins that have an update
          remove FILE                    remove the installed plugin file FILE
          window TITLE WIDTH HEIGHT X Y  set the window through the plugin and read it back
        """;

    public static async Task<int> Main(string[] args)
    {
        IPluginManagerPlugin plugin = new PluginManagerPlugin();
        // The window command's calls go through the plugin to this manager, so it is set before
        // RunAsync runs any command.
        plugin.SetWindowManager(new HostWindowManager());
        Console.WriteLine($"{plugin.Name}: {plugin.Description}");
        try
        {
            // Because the job is awaited inside the try, faults thrown while it runs are caught
            // below as well as synchronous ones. For example, a FormatException from int.Parse in
            // the window command prints "Error: ..." and gives exit code 1.
            return await RunAsync(plugin, args);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error: {ex.Message}");
            return 1;
        }
    }

    private static async Task<int> RunAsync(IPluginManagerPlugin plugin, string[] args)
    {
        // List patterns match the command word and the exact argument count together. So "install"
        // with no name, or with an extra argument, falls to default, prints the usage text and
        // returns 2.
        switch (args)
        {
            case ["list"]:
                foreach (var p in plugin.ListInstalledPlugins())
                    Console.WriteLine($"{p.FileName}: {p.Title} {p.Version ?? "-"}, {p.FileSize} bytes, {p.Description}");
                return 0;

            case ["available"]:
                foreach (var p in await plugin.FetchAvailablePluginsAsync())
                    Console.WriteLine($"{p.Name} ({p.DllFileName}) {p.Version ?? "-"}, {p.Size} bytes: {p.Title}, " +
                        $"{p.Description}; extra files: {string.Join(' ', p.ExtraFiles)}");
                return 0;

            case ["install", var name]:
            {
                var available = await FindAvailableAsync(plugin, name);
                return available == null
                    ? 1
                    : Report(await plugin.InstallPluginAsync(available, new ConsoleProgress()), $"{name} installed.");
            }

            case ["update", var name]:
            {
                var available = await FindAvailableAsync(plugin, name);
                if (available == null) return 1;
                // The installed file is looked up by the server entry's DLL file name. If that
                // file is not in plugins/, the command returns 1 before anything is downloaded.
                var installed = FindInstalled(plugin, available.DllFileName);
                return installed == null
                    ? 1
                    : Report(await plugin.UpdatePluginAsync(installed, available, new ConsoleProgress()), $"{name} updated.");
            }

            case ["check"]:
                foreach (var (installed, available) in await plugin.CheckUpdatesAsync())
                    Console.WriteLine($"{installed.FileName}: {installed.Version ?? "-"}, {installed.FileSize} bytes -> " +
                        $"{available.Version ?? "-"}, {available.Size} bytes");
                return 0;

            case ["remove", var file]:
            {
                var installed = FindInstalled(plugin, file);
                return installed == null ? 1 : Report(plugin.RemovePlugin(installed), $"{file} removed.");
            }

            // The four numbers are parsed with int.Parse, so a non-numeric value throws and Main
            // reports it. The geometry is read back afterwards to show what the window manager now
            // holds.
            case ["window", var title, var width, var height, var x, var y]:
                plugin.SetWindowTitle(title);
                plugin.SetWindowSize(int.Parse(width), int.Parse(height));
                plugin.SetWindowPosition(int.Parse(x), int.Parse(y));
                plugin.GetWindowGeometry(out var gx, out var gy, out var gw, out var gh);
                Console.WriteLine($"Window geometry: {gx},{gy} {gw}x{gh}");
                return 0;

            default:
                Console.WriteLine(Usage);
                return 2;
        }
    }

    private static async Task<AvailablePluginInfo?> FindAvailableAsync(IPluginManagerPlugin plugin, string name)
    {
        // The server list is fetched again on every lookup. The first entry whose Name is exactly
        // equal, with case counting, is taken.
        var found = (await plugin.FetchAvailablePluginsAsync()).FirstOrDefault(p => p.Name == name);
        if (found == null) Console.WriteLine($"No plugin named {name} on the server.");
        return found;
    }

    private static InstalledPluginInfo? FindInstalled(IPluginManagerPlugin plugin, string fileName)
    {
        var found = plugin.ListInstalledPlugins().FirstOrDefault(p => p.FileName == fileName);
        if (found == null) Console.WriteLine($"No installed plugin file {fileName}.");
        return found;
    }

    /// <summary>
    /// A null error prints the done message and returns 0. Any other value is printed as it is and
    /// returns 1.
    /// </summary>
    private static int Report(string? error, string done)
    {
        Console.WriteLine(error ?? done);
        return error == null ? 0 : 1;
    }
}
