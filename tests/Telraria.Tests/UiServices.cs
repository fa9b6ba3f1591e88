using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Telraria.Core.Services;
using Telraria.UI;
using Telraria.UI.Services;

namespace Telraria.Tests;

/// <summary>
/// The program's own composition (AppServices) on a temporary database, with the accounts pointed
/// at the stand-in PBX and dispatcher posts run inline.
/// </summary>
public sealed class UiServices : IAsyncDisposable
{
    public UiServices()
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Branding:DefaultSipServer"] = PbxSession.Server })
            .Build();
        Provider = new ServiceCollection()
            .AddTelraria(configuration)
            .AddSingleton(Database.Factory)
            .AddSingleton<IUiDispatcher, InlineDispatcher>()
            .BuildServiceProvider();
    }

    public TempDatabase Database { get; } = new();
    public ServiceProvider Provider { get; }
    public IAccountManager Accounts => Get<IAccountManager>();

    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    /// <summary>Adds the extension with its stand-in password as a default, enabled account.</summary>
    public async Task<ISipService> AccountAsync(string user)
    {
        var id = await Accounts.AddAccountAsync(user, "senha" + user, "", true, true);
        return Accounts.GetSession(id)!;
    }

    /// <summary>Polls until the condition holds or the PBX timeout passes.</summary>
    public static async Task Eventually(Func<Task<bool>> condition)
    {
        var deadline = DateTime.UtcNow + PbxSession.Timeout;
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not met");
            await Task.Delay(20);
        }
    }

    public static Task Eventually(Func<bool> condition) => Eventually(() => Task.FromResult(condition()));

    public async ValueTask DisposeAsync()
    {
        await Provider.DisposeAsync();
        Database.Dispose();
    }

    private sealed class InlineDispatcher : IUiDispatcher
    {
        public void Post(Action action) => action();
    }
}
