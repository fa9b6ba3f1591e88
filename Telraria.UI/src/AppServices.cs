/*
 * Registers configuration, debug logging, the SQLite connection factory and the core and UI
 * services as singletons, and the content and dialog view models as transients. Singletons are
 * created on first resolution and shared for the provider's lifetime. Transients get a new
 * instance on each resolution.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Telraria.Core.Database;
using Telraria.Core.Services;
using Telraria.UI.Services;
using Telraria.UI.Services.Audio;
using Telraria.UI.ViewModels;

namespace Telraria.UI;

/// <summary>
/// The services and view models that App composes; MainWindowViewModel resolves its content view
/// models and dialogs from them.
/// </summary>
public static class AppServices
{
    public static IServiceCollection AddTelraria(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton(configuration);
        services.AddLogging(logging => logging.AddDebug());

        // The factory lambda builds the connection factory with its parameterless constructor
        // instead of through constructor injection.
        services.AddSingleton(_ => new SqliteConnectionFactory());
        services.AddSingleton<IContactService, ContactService>();
        services.AddSingleton<ICallHistoryService, CallHistoryService>();
        services.AddSingleton<IAccountManager, AccountManager>();
        // A singleton, so the instance App resolves at startup stays subscribed to call events for
        // the provider's lifetime.
        services.AddSingleton<CallHistoryRecorder>();
        services.AddSingleton<IUiDispatcher, WpfDispatcher>();
        services.AddSingleton<IExternalToolService, ExternalToolService>();
        services.AddSingleton<RingbackTone>();
        services.AddSingleton<IDtmfTonePlayer, DtmfTonePlayer>();

        services.AddSingleton<MainWindowViewModel>();
        // Transient, so each resolution yields a fresh view model and two dialogs or views never
        // share state.
        services.AddTransient<DialpadViewModel>();
        services.AddTransient<HistoryViewModel>();
        services.AddTransient<ContactsViewModel>();
        services.AddTransient<AccountsViewModel>();
        services.AddTransient<ActiveCallViewModel>();
        services.AddTransient<IncomingCallViewModel>();
        services.AddTransient<ContactEditViewModel>();
        services.AddTransient<AccountEditViewModel>();
        return services;
    }
}
