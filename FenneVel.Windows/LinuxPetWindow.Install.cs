namespace FenneVel.Windows;

internal sealed partial class LinuxPetWindow
{
    /// <summary>
    /// State of the manual model import (Download/DownloadSelection): an import is running, its
    /// dialog has closed, a close waits for the import to end, and the import's cancellation.
    /// ManualInstall resets them for each new import.
    /// </summary>
    private bool downloading, dialogClosed, closeRequested;
    private CancellationTokenSource cancel = new();
}
