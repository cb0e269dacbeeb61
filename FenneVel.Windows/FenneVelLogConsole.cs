using System.Text;

namespace FenneVel.Windows;

/// <summary>
/// Writes the diagnostic log export into a folder the user picked, replacing an earlier export
/// there.
/// </summary>
internal static class FenneVelLogConsole
{
    public static void ReplaceExport(string folder, string text) =>
        File.WriteAllText(Path.Combine(folder, "FenneVel-diagnostics.txt"), text, new UTF8Encoding(true));
}
