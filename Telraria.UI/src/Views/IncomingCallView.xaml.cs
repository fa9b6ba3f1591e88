using System.Windows;
using Telraria.UI.ViewModels;

namespace Telraria.UI.Views;

public partial class IncomingCallView : Window
{
    public IncomingCallView(IncomingCallViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.Closed += (_, _) => Close();
        // However the window closes (answer, reject, the caller hanging up or the close box), the
        // ringtone stops with it.
        Closed += (_, _) => viewModel.Dispose();
    }
}
