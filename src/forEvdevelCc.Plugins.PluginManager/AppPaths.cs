namespace forEvdevelCc;

/// <summary>The player's well-known directories.</summary>
public static class AppPaths
{
    /// <summary>The application's base directory, under which <c>plugins/</c> lives.</summary>
    public static string BaseDir => AppContext.BaseDirectory;
}
