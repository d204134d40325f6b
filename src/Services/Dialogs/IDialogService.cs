/*
 * Shows a dialog described by a DialogRequest and completes with the chosen DialogResult.
 */
using System.Threading.Tasks;

namespace HR_OSC_VRChat.Services.Dialogs;

public interface IDialogService
{
    Task<DialogResult> ShowAsync(DialogRequest request);
}
