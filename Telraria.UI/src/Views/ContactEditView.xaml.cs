/*
 * Shows the contact edit view model as a dialog. Its DialogResult, and so its closing, follows the
 * model's Saved or Cancelled event.
 */
using System.Windows;
using Telraria.UI.ViewModels;

namespace Telraria.UI.Views;

public partial class ContactEditView : Window
{
    public ContactEditView(ContactEditViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.Saved += (_, _) => DialogResult = true;
        viewModel.Cancelled += (_, _) => DialogResult = false;
    }
}
