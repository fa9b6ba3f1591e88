/*
 * Queues an action on the WPF UI thread, or runs it at once when no Application exists.
 */
using System.Windows;

namespace Telraria.UI.Services;

public sealed class WpfDispatcher : IUiDispatcher
{
    public void Post(Action action)
    {
        var application = Application.Current;
        if (application == null)
        {
            action();
            return;
        }
        application.Dispatcher.BeginInvoke(action);
    }
}
