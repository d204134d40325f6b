/*
 * Reports UI-thread access and runs an action there as an awaitable task.
 */
using System;
using System.Threading.Tasks;

namespace HR_OSC_VRChat.Services;

public interface IUiDispatcher
{
    bool CheckAccess();
    Task InvokeAsync(Action action);
}
