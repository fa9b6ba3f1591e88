using System.Windows;

namespace Telraria.UI.Views;

/// <summary>
/// The shell window; its DataContext is the MainWindowViewModel, and each content view model is
/// shown through the DataTemplates in its resources.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
