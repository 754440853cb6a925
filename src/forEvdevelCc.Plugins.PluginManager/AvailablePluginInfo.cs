/*
 * One entry from the server manifest. The tests fill Name, DllFileName, Size, Version and
 * ExtraFiles from the manifest's name, dll, size, version and extraFiles fields, and build DllUrl
 * from the base URL and DLL name.
 */
namespace forEvdevelCc.Plugins.PluginManager;

/// <summary>A plugin listed in the server's plugins.json.</summary>
public sealed class AvailablePluginInfo
{
    public string Name { get; set; } = "";
    public string DllFileName { get; set; } = "";
    public string DllUrl { get; set; } = "";
    public string Title { get; set; } = "";
    public long Size { get; set; }
    public string? Version { get; set; }
    public string? Description { get; set; }
    public bool IsBeaver { get; set; }
    public List<string> ExtraFiles { get; set; } = [];
    public int? Year { get; set; }
    public string? CreatedBy { get; set; }
    public string? Category { get; set; }
}
