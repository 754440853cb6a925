/*
 * A file in plugins/ as ListInstalledPlugins reports it. Version comes from the assembly when the
 * file is one; otherwise title, description and version can come from a JSON file with the same
 * base name.
 */
namespace forEvdevelCc.Plugins.PluginManager;

/// <summary>A plugin file found in the local plugins directory.</summary>
public sealed class InstalledPluginInfo
{
    public string FileName { get; set; } = "";
    public string FilePath { get; set; } = "";
    public long FileSize { get; set; }
    public DateTime LastModified { get; set; }
    public string Title { get; set; } = "";
    public string? Version { get; set; }
    public string? Description { get; set; }
    public int? Year { get; set; }
    public string? CreatedBy { get; set; }
    public string? Category { get; set; }
}
