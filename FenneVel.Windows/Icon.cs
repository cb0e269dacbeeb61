using Avalonia.Controls;

namespace FenneVel.Application.Windows;

/// <summary>
/// The application icon beside the program (FenneVel.ico), for dialogs; null when it is missing.
/// </summary>
public static class Icon
{
    public static WindowIcon? Load()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "FenneVel.ico");
        return File.Exists(path) ? new WindowIcon(path) : null;
    }
}
