using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Telraria.Core.Services;
using Telraria.UI.Services;
using Telraria.UI.ViewModels;
using Telraria.UI.Views;

namespace Telraria.UI;

/// <summary>
/// Composition root: builds the services from appsettings.json and the environment, shows the
/// main window, then loads and registers the accounts.
/// </summary>
public partial class App : Application
{
    private ServiceProvider? _services;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddEnvironmentVariables()
            .Build();
        _services = new ServiceCollection().AddTelraria(configuration).BuildServiceProvider();

        // Created before any account registers, so every call that ends is recorded.
        _services.GetRequiredService<CallHistoryRecorder>();
        MainWindow = new MainWindow { DataContext = _services.GetRequiredService<MainWindowViewModel>() };
        MainWindow.Show();

        await _services.GetRequiredService<IAccountManager>().InitializeAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposes the singletons in reverse order of creation: MainWindowViewModel first, then the
        // account manager with its sessions.
        _services?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        base.OnExit(e);
    }
}
