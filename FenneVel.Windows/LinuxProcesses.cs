using System.Diagnostics;

namespace FenneVel.Windows;

/// <summary>
/// Helper processes owned by the pet: each one still running when the pet exits is killed with
/// its children.
/// </summary>
internal static class LinuxProcesses
{
    private static readonly HashSet<Process> owned = [];

    static LinuxProcesses() => AppDomain.CurrentDomain.ProcessExit += (_, _) =>
    {
        lock (owned)
            foreach (var process in owned)
            {
                try { process.Kill(true); }
                catch { }
            }
    };

    internal static Process Start(ProcessStartInfo info)
    {
        var process = new Process { StartInfo = info, EnableRaisingEvents = true };
        process.Exited += (_, _) => { lock (owned) owned.Remove(process); };
        lock (owned)
        {
            process.Start();
            owned.Add(process);
        }
        return process;
    }
}
