/*
 * Shows the root's integer and float OSC message previews as read-only text that refreshes when
 * the root raises either name.
 */
namespace HR_OSC_VRChat.ViewModels.MainWindowSections;

public sealed class OscPreviewFooterViewModel : MainWindowSectionViewModelBase
{
    public OscPreviewFooterViewModel(MainViewModel root)
        : base(
            root,
            forwardedProperties: new[]
            {
                nameof(IntOscPreview),
                nameof(FloatOscPreview)
            })
    {
    }

    public string IntOscPreview => Root.IntOscPreview;

    public string FloatOscPreview => Root.FloatOscPreview;
}
