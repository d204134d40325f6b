/*
 * Opens a folder through the Windows shell; UseShellExecute makes the system open the path with
 * its default handler, and a null, empty or whitespace path throws first.
 */
using System.Diagnostics;

namespace HR_OSC_VRChat.Services;

/// <summary>
/// Opens folders using Explorer.
/// </summary>
public sealed class ShellFolderLauncher : IFolderLauncher
{
    /// <summary>
    /// Opens a folder in Explorer.
    /// </summary>
    public void OpenFolder(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        _ = Process.Start(new ProcessStartInfo
        {
            FileName = path,
            UseShellExecute = true
        });
    }
}
