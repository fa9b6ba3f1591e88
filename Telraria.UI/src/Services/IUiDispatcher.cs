namespace Telraria.UI.Services;

/// <summary>
/// Service abstraction over the UI thread dispatcher so that background
/// singletons do not need a direct
/// <see cref="System.Windows.Threading.Dispatcher"/> dependency.
/// </summary>
public interface IUiDispatcher
{
    /// <summary>
    /// Queues the action to the UI thread without waiting for it to run.
    /// </summary>
    void Post(Action action);
}
