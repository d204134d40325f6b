/*
 * Mirrors the root's connection status for the window header: four read-only properties read from
 * the root, and each refreshes when the root raises a change with the same name.
 */
namespace HR_OSC_VRChat.ViewModels.MainWindowSections;

public sealed class ConnectionHeaderViewModel : MainWindowSectionViewModelBase
{
    public ConnectionHeaderViewModel(MainViewModel root)
        : base(
            root,
            forwardedProperties: new[]
            {
                nameof(ConnectionState),
                nameof(StatusDetail),
                nameof(HasConnectionIssue),
                nameof(IsConnectionPaused)
            })
    {
    }

    public string ConnectionState => Root.ConnectionState;

    public string StatusDetail => Root.StatusDetail;

    public bool HasConnectionIssue => Root.HasConnectionIssue;

    public bool IsConnectionPaused => Root.IsConnectionPaused;
}
