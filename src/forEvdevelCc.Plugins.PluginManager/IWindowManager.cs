/*
 * Window operations that the host implements and the plugin manager passes on. GetWindowGeometry
 * returns position and size through out parameters, and the example and tests read it back after
 * calling the setters.
 */
namespace forEvdevelCc;

/// <summary>The player's main window, handed in by the host.</summary>
public interface IWindowManager
{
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
