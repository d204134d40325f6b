/*
 * Stand-in for the Windows SDK's Windows.Foundation namespace, which Linux lacks: only the typed
 * event handler that GATT characteristics raise their notifications through.
 */
namespace Windows.Foundation;

/// <summary>
/// Event handler whose sender and arguments are both typed.
/// </summary>
public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
