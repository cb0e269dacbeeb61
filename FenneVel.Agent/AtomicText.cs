/*
 * Writes the text to a uniquely named temporary file beside the target, then moves it over the
 * target in one step.
 */
namespace FenneVel.Agent;

public static class AtomicText
{
    public static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // UTF8Encoding(false) omits the byte-order mark.
            File.WriteAllText(temp, text, new System.Text.UTF8Encoding(false));
            // If writing or moving throws, the finally block deletes the leftover temp file; after
            // a successful move it no longer exists.
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
