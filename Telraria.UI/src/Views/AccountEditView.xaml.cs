/*
 * Shows the account edit view model as a dialog that closes when the model raises Saved or
 * Cancelled.
 */
using System.Windows;
using Telraria.UI.ViewModels;

namespace Telraria.UI.Views;

public partial class AccountEditView : Window
{
    private readonly AccountEditViewModel _viewModel;

    public AccountEditView(AccountEditViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // PasswordBox.Password cannot be bound, so it is copied both ways here.
        PasswordInput.Password = viewModel.Password;
        // Setting DialogResult closes a window opened with ShowDialog; true tells the caller the
        // account was saved.
        viewModel.Saved += (_, _) => DialogResult = true;
        viewModel.Cancelled += (_, _) => DialogResult = false;
    }

    /// <summary>
    /// Each change in the box overwrites the model's Password.
    /// </summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e) => _viewModel.Password = PasswordInput.Password;
}
