namespace forEvdevelCc;

/// <summary>A plugin that the player loads and calls.</summary>
public interface IPlugin
{
    /// <summary>
    /// The example host prints Name and Description at startup.
    /// </summary>
    string Name { get; }
    string Description { get; }
}
