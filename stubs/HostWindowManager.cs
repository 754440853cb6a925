// Stand-in for the player's main window, which is not part of this project. It keeps what it is
// told, prints each call on one line, and reports the position and size it holds.
namespace forEvdevelCc;

/// <summary>The player's window as the example host hands it to the plugin.</summary>
public sealed class HostWindowManager : IWindowManager
{
    private const int ScreenWidth = 1920;
    private const int ScreenHeight = 1080;

    private string _title = "";
    private int _x, _y, _width = 800, _height = 600;
    private bool _fullscreen, _bordered = true, _visible = true;
    private float _opacity = 1f;
    private string _state = "restored";

    public void SetWindowTitle(string title) { _title = title; Log(); }
    public void SetWindowSize(int width, int height) { (_width, _height) = (width, height); Log(); }
    public void SetWindowPosition(int x, int y) { (_x, _y) = (x, y); Log(); }
    public void CenterWindow() { (_x, _y) = ((ScreenWidth - _width) / 2, (ScreenHeight - _height) / 2); Log(); }
    public void SetWindowFullscreen(bool fullscreen) { _fullscreen = fullscreen; Log(); }
    public void SetWindowBordered(bool bordered) { _bordered = bordered; Log(); }
    public void SetWindowOpacity(float opacity) { _opacity = opacity; Log(); }
    public void ShowWindow() { _visible = true; Log(); }
    public void HideWindow() { _visible = false; Log(); }
    public void MinimizeWindow() { _state = "minimised"; Log(); }
    public void MaximizeWindow() { _state = "maximised"; Log(); }
    public void RestoreWindow() { _state = "restored"; Log(); }

    public void GetWindowGeometry(out int x, out int y, out int width, out int height) =>
        (x, y, width, height) = (_x, _y, _width, _height);

    private void Log([System.Runtime.CompilerServices.CallerMemberName] string call = "") =>
        Console.WriteLine($"[Window] {call}: \"{_title}\" at {_x},{_y} size {_width}x{_height}, {_state}, " +
            $"{(_visible ? "shown" : "hidden")}, fullscreen {_fullscreen}, bordered {_bordered}, opacity {_opacity}");
}
