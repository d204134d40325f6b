/*
 * Single-method contract that opens the folder at the given path.
 */
namespace HR_OSC_VRChat.Services;

public interface IFolderLauncher
{
    void OpenFolder(string path);
}
