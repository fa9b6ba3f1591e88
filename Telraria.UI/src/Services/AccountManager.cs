/*
 * Keeps one session per stored account, each pairing the account's settings with its own SIP
 * service, in a list guarded by a lock. Public methods change that list under the lock, then save
 * a snapshot to disk and register or unregister the SIP service outside it, and finally raise
 * AccountsChanged. Each session's registration, call-state and incoming-call events are re-raised
 * with the account id attached. Passwords are stored with Windows DPAPI for the current user. The
 * older single-account file is read only when the newer file yields nothing.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Telraria.Core.Enums;
using Telraria.Core.Events;
using Telraria.Core.Models;
using Telraria.Core.Services;
using Telraria.Sip.Services;

namespace Telraria.UI.Services;

/// <summary>
/// Manages multiple <see cref="ISipService"/> sessions (one per configured account), persisting the
/// account list with DPAPI-encrypted passwords in <c>%APPDATA%\Telraria\accounts-v2.json</c>. Events
/// raised by each session are forwarded tagged with the id of the account they came from.
/// </summary>
public sealed class AccountManager : IAccountManager, IAsyncDisposable
{
    private readonly IConfiguration _configuration;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<AccountManager> _logger;
    private readonly string _storagePath;
    private readonly string _legacyStoragePath;
    /// <summary>
    /// _gate guards _sessions and every replacement of a session's Config. Awaits and disk writes
    /// happen outside it, since an await cannot run inside a lock statement.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>Serialises saves, so the last one to write holds the newest snapshot.</summary>
    private readonly object _saveGate = new();
    /// <summary>
    /// List order matters: new accounts are appended, and index 0 is promoted to default when the
    /// default account is removed.
    /// </summary>
    private readonly List<AccountSession> _sessions = new();

    public AccountManager(IConfiguration configuration, ILoggerFactory loggerFactory)
    {
        _configuration = configuration;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<AccountManager>();
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Telraria");
        // The folder is created up front so later writes in SaveToDisk find it; CreateDirectory
        // does nothing if it already exists.
        Directory.CreateDirectory(root);
        _storagePath = Path.Combine(root, "accounts-v2.json");
        _legacyStoragePath = Path.Combine(root, "accounts.json");
    }

    public event EventHandler? AccountsChanged;
    public event EventHandler<AccountSourcedEventArgs<RegistrationStatusChangedEventArgs>>? RegistrationStatusChanged;
    public event EventHandler<AccountSourcedEventArgs<CallStateChangedEventArgs>>? CallStateChanged;
    public event EventHandler<AccountSourcedEventArgs<IncomingCallEventArgs>>? IncomingCallReceived;

    public IReadOnlyList<AccountConfig> Accounts
    {
        // Returns a new list copied under the lock, so callers can enumerate it while other
        // threads add or remove accounts.
        get { lock (_gate) return _sessions.Select(s => s.Config).ToList(); }
    }

    public AccountConfig? DefaultAccount
    {
        // If several loaded accounts carry the flag, the first in list order wins; with none, or
        // an empty list, this is null.
        get { lock (_gate) return _sessions.FirstOrDefault(s => s.Config.IsDefault)?.Config; }
    }

    public ISipService? DefaultSession
    {
        get
        {
            lock (_gate)
            {
                return _sessions.FirstOrDefault(s => s.Config.IsDefault)?.Service;
            }
        }
    }

    public ISipService? GetSession(Guid accountId)
    {
        lock (_gate)
        {
            return _sessions.FirstOrDefault(s => s.Config.Id == accountId)?.Service;
        }
    }

    /// <summary>
    /// Load accounts from disk and register every enabled session against the SIP server.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // The file is read and decrypted before the lock is taken, so loading does not block other
        // callers.
        var saved = LoadFromDisk();
        lock (_gate)
        {
            foreach (var cfg in saved)
            {
                // CreateSession subscribes to the service's events at once, so a session's events
                // are forwarded even before it registers.
                _sessions.Add(CreateSession(cfg));
            }
        }

        // Iterates a copy because awaiting inside the lock is not allowed; accounts register one
        // after another, and disabled ones stay loaded but unregistered.
        foreach (var session in SnapshotSessions())
        {
            if (session.Config.IsEnabled)
            {
                // RegisterSessionAsync logs and swallows any exception, cancellation included, so
                // one failing account does not stop the rest.
                await RegisterSessionAsync(session, cancellationToken).ConfigureAwait(false);
            }
        }

        AccountsChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task<Guid> AddAccountAsync(string username, string password, string displayName, bool isDefault, bool isEnabled, CancellationToken cancellationToken = default)
    {
        var newId = Guid.NewGuid();
        var cfg = new AccountConfig(newId, username, password, displayName, isDefault, isEnabled);
        AccountSession created;
        lock (_gate)
        {
            // Example: with A default, adding C with isDefault true clears A and leaves C the only
            // default; adding C with isDefault false keeps A default.
            if (isDefault)
            {
                for (int i = 0; i < _sessions.Count; i++)
                {
                    if (_sessions[i].Config.IsDefault)
                        _sessions[i] = _sessions[i].WithConfig(_sessions[i].Config with { IsDefault = false });
                }
            }
            // True only when no account is default, as with an empty list, so the first account
            // added becomes default even when isDefault is false.
            if (!_sessions.Any(s => s.Config.IsDefault) && !isDefault)
            {
                cfg = cfg with { IsDefault = true };
            }
            created = CreateSession(cfg);
            _sessions.Add(created);
        }
        // Saved before the registration await, so the file already holds the account while
        // registration runs.
        SaveToDisk();
        if (isEnabled)
            await RegisterSessionAsync(created, cancellationToken).ConfigureAwait(false);
        AccountsChanged?.Invoke(this, EventArgs.Empty);
        return newId;
    }

    public async Task UpdateAccountAsync(Guid id, string username, string password, string displayName, CancellationToken cancellationToken = default)
    {
        AccountSession session;
        lock (_gate)
        {
            int idx = _sessions.FindIndex(s => s.Config.Id == id);
            if (idx < 0)
                return;
            // Id, IsDefault and IsEnabled are kept; only the credentials and display name change.
            session = _sessions[idx].WithConfig(_sessions[idx].Config with { Username = username, Password = password, DisplayName = displayName });
            _sessions[idx] = session;
        }
        SaveToDisk();
        if (session.Config.IsEnabled)
        {
            // Unregistering, then registering with a SipAccount built from the new config, applies
            // the new credentials; a disabled account is only saved and uses them when next
            // enabled.
            await session.Service.UnregisterAsync(cancellationToken).ConfigureAwait(false);
            await RegisterSessionAsync(session, cancellationToken).ConfigureAwait(false);
        }
        AccountsChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task RemoveAccountAsync(Guid id, CancellationToken cancellationToken = default)
    {
        AccountSession? removed = null;
        lock (_gate)
        {
            int idx = _sessions.FindIndex(s => s.Config.Id == id);
            if (idx < 0) return;
            // The session is taken out under the lock but unsubscribed and disposed after it,
            // because disposal is awaited.
            removed = _sessions[idx];
            // Promote the first remaining session to default so the UI and incoming calls always have a home.
            bool wasDefault = removed.Config.IsDefault;
            _sessions.RemoveAt(idx);
            // Example: with A (default), B and C, removing A makes B default; removing B leaves A
            // default; removing the only account leaves no default.
            if (wasDefault && _sessions.Count > 0)
            {
                _sessions[0] = _sessions[0].WithConfig(_sessions[0].Config with { IsDefault = true });
            }
        }
        if (removed != null)
        {
            // Handlers are detached before disposal so events raised while the service shuts down
            // are no longer forwarded.
            UnsubscribeSession(removed);
            await removed.Service.DisposeAsync().ConfigureAwait(false);
        }
        SaveToDisk();
        AccountsChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task SetDefaultAsync(Guid id, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // An unknown id changes no flag and skips the save and the event.
            if (!_sessions.Any(s => s.Config.Id == id))
                return;
            for (int i = 0; i < _sessions.Count; i++)
            {
                // Each session is set to whether it is the target, leaving exactly one default;
                // sessions already correct are not rewritten.
                bool target = _sessions[i].Config.Id == id;
                if (_sessions[i].Config.IsDefault != target)
                    _sessions[i] = _sessions[i].WithConfig(_sessions[i].Config with { IsDefault = target });
            }
        }
        SaveToDisk();
        AccountsChanged?.Invoke(this, EventArgs.Empty);
        // A default change needs no SIP call, so the method finishes synchronously.
        await Task.CompletedTask;
    }

    public async Task SetEnabledAsync(Guid id, bool enabled, CancellationToken cancellationToken = default)
    {
        AccountSession? session = null;
        lock (_gate)
        {
            int idx = _sessions.FindIndex(s => s.Config.Id == id);
            if (idx < 0) return;
            // Setting the current value again returns without saving, registering or raising
            // AccountsChanged.
            if (_sessions[idx].Config.IsEnabled == enabled) return;
            _sessions[idx] = _sessions[idx].WithConfig(_sessions[idx].Config with { IsEnabled = enabled });
            session = _sessions[idx];
        }
        SaveToDisk();
        if (session != null)
        {
            // Disabling only unregisters; the session and its event subscriptions stay, so it can
            // be enabled again later.
            if (enabled)
                await RegisterSessionAsync(session, cancellationToken).ConfigureAwait(false);
            else
                await session.Service.UnregisterAsync(cancellationToken).ConfigureAwait(false);
        }
        AccountsChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task RegisterSessionAsync(AccountSession session, CancellationToken cancellationToken)
    {
        try
        {
            // Any exception from building the account or from RegisterAsync is logged with the
            // username and not rethrown.
            var sipAccount = BuildSipAccount(session.Config);
            await session.Service.RegisterAsync(sipAccount, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to register account {Username}", session.Config.Username);
        }
    }

    private SipAccount BuildSipAccount(AccountConfig cfg)
    {
        // Server, port and transport come from the Branding section for every account; only
        // username, password and display name differ per account.
        var section = _configuration.GetSection("Branding");
        var server = section["DefaultSipServer"] ?? "pbx.example";
        // A missing or non-numeric DefaultSipPort, for example "abc", falls back to 5060.
        var port = int.TryParse(section["DefaultSipPort"], out var p) ? p : 5060;
        // Parsing ignores case, so "udp" matches SipTransport.Udp; a missing or unknown value
        // falls back to Udp.
        var transport = Enum.TryParse<SipTransport>(section["DefaultSipTransport"], ignoreCase: true, out var t)
            ? t
            : SipTransport.Udp;
        return new SipAccount(server, port, cfg.Username, cfg.Password, transport, cfg.DisplayName);
    }

    private AccountSession CreateSession(AccountConfig cfg)
    {
        var service = new SipSorcerySipService(_loggerFactory.CreateLogger<SipSorcerySipService>());
        var session = new AccountSession(cfg, service);
        SubscribeSession(session);
        return session;
    }

    private void SubscribeSession(AccountSession session)
    {
        // The handlers read session.Config.Id when the event fires; every with-expression here
        // keeps Id, so events stay tagged with the right account.
        void OnRegistration(object? _, RegistrationStatusChangedEventArgs args)
            => RegistrationStatusChanged?.Invoke(this, new AccountSourcedEventArgs<RegistrationStatusChangedEventArgs>(session.Config.Id, args));
        void OnCallState(object? _, CallStateChangedEventArgs args)
            => CallStateChanged?.Invoke(this, new AccountSourcedEventArgs<CallStateChangedEventArgs>(session.Config.Id, args));
        void OnIncoming(object? _, IncomingCallEventArgs args)
            => IncomingCallReceived?.Invoke(this, new AccountSourcedEventArgs<IncomingCallEventArgs>(session.Config.Id, args));

        // Each handler is stored on the session as well as attached, because UnsubscribeSession
        // needs the same delegate instance to detach it.
        session.Service.RegistrationStatusChanged += session.RegistrationHandler = OnRegistration;
        session.Service.CallStateChanged += session.CallHandler = OnCallState;
        session.Service.IncomingCallReceived += session.IncomingHandler = OnIncoming;
    }

    private void UnsubscribeSession(AccountSession session)
    {
        if (session.RegistrationHandler != null) session.Service.RegistrationStatusChanged -= session.RegistrationHandler;
        if (session.CallHandler != null) session.Service.CallStateChanged -= session.CallHandler;
        if (session.IncomingHandler != null) session.Service.IncomingCallReceived -= session.IncomingHandler;
    }

    private List<AccountSession> SnapshotSessions()
    {
        // The copy lets callers iterate and await without holding the lock.
        lock (_gate) return _sessions.ToList();
    }

    // --- Persistence ---------------------------------------------------------------------------

    private List<AccountConfig> LoadFromDisk()
    {
        // The newer file wins whenever it parses with a non-null Accounts list, even an empty one;
        // a read or parse error is logged and falls through to the legacy file.
        if (File.Exists(_storagePath))
        {
            try
            {
                var json = File.ReadAllText(_storagePath);
                var stored = JsonSerializer.Deserialize<StorageV2>(json);
                if (stored?.Accounts != null)
                {
                    // A password that cannot be decrypted, such as one from a file written by
                    // another Windows user, loads as an empty string instead of failing the whole
                    // load.
                    return stored.Accounts.Select(a => new AccountConfig(
                        a.Id, a.Username, DecryptOrEmpty(a.PasswordCipher), a.DisplayName, a.IsDefault, a.IsEnabled)).ToList();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load accounts-v2.json; ignoring");
            }
        }

        // Legacy single-account format: migrate it into one default+enabled account so the
        // user never has to re-type credentials after upgrading.
        if (File.Exists(_legacyStoragePath))
        {
            try
            {
                var json = File.ReadAllText(_legacyStoragePath);
                var legacy = JsonSerializer.Deserialize<StoredLegacy>(json);
                if (legacy != null && !string.IsNullOrWhiteSpace(legacy.Username))
                {
                    // Only username, password and display name are migrated; the legacy server,
                    // port and transport are read but unused, as BuildSipAccount takes those from
                    // configuration.
                    var migrated = new AccountConfig(
                        Id: Guid.NewGuid(),
                        Username: legacy.Username,
                        Password: DecryptOrEmpty(legacy.PasswordCipher),
                        DisplayName: legacy.DisplayName,
                        IsDefault: true,
                        IsEnabled: true);
                    _logger.LogInformation("Migrated legacy single-account credentials to multi-account format");
                    // The migrated account reaches accounts-v2.json with the next SaveToDisk; the
                    // legacy file is left in place.
                    return new List<AccountConfig> { migrated };
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to migrate legacy accounts.json");
            }
        }

        // With no readable file, the application starts with no accounts.
        return new List<AccountConfig>();
    }

    private void SaveToDisk()
    {
        // Every caller runs this after leaving _gate, so the nesting is always _saveGate, then
        // _gate.
        lock (_saveGate)
        try
        {
            List<AccountConfig> snapshot;
            // Only copying happens under _gate; encryption and the file write happen outside it,
            // under _saveGate.
            lock (_gate) snapshot = _sessions.Select(s => s.Config).ToList();
            var stored = new StorageV2
            {
                Version = 2,
                Accounts = snapshot.Select(a => new StoredAccountV2(
                    a.Id, a.Username, Encrypt(a.Password), a.DisplayName, a.IsDefault, a.IsEnabled)).ToList()
            };
            var json = JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true });
            // Errors from encryption, serialization or the write are logged, not rethrown, so
            // in-memory changes still stand when saving fails.
            File.WriteAllText(_storagePath, json);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save accounts to {Path}", _storagePath);
        }
    }

    private static string Encrypt(string plain)
    {
        var data = Encoding.UTF8.GetBytes(plain);
        // CurrentUser scope ties the ciphertext to the current Windows user; no extra entropy is
        // used, matching the null passed in DecryptOrEmpty. Base64 lets the bytes sit in a JSON
        // string.
        var protectedBytes = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    private string DecryptOrEmpty(string cipherBase64)
    {
        if (string.IsNullOrEmpty(cipherBase64)) return string.Empty;
        try
        {
            var bytes = Convert.FromBase64String(cipherBase64);
            var plain = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to decrypt stored password");
            return string.Empty;
        }
    }

    public async ValueTask DisposeAsync()
    {
        AccountSession[] snapshot;
        lock (_gate)
        {
            // Clearing under the lock means lookups find no sessions while disposal runs outside
            // it.
            snapshot = _sessions.ToArray();
            _sessions.Clear();
        }
        foreach (var session in snapshot)
        {
            UnsubscribeSession(session);
            // Each disposal is caught separately so one failing session does not stop the others.
            try
            {
                await session.Service.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error disposing session {Id}", session.Config.Id);
            }
        }
    }

    private sealed class AccountSession
    {
        /// <summary>
        /// Config changes only through WithConfig, which mutates this instance and returns it, so
        /// writing the result back into _sessions stores the same object and the captured event
        /// handlers see the new config.
        /// </summary>
        public AccountConfig Config { get; private set; }
        public ISipService Service { get; }

        public EventHandler<RegistrationStatusChangedEventArgs>? RegistrationHandler { get; set; }
        public EventHandler<CallStateChangedEventArgs>? CallHandler { get; set; }
        public EventHandler<IncomingCallEventArgs>? IncomingHandler { get; set; }

        public AccountSession(AccountConfig config, ISipService service)
        {
            Config = config;
            Service = service;
        }

        public AccountSession WithConfig(AccountConfig newConfig)
        {
            Config = newConfig;
            return this;
        }
    }

    private sealed class StorageV2
    {
        public int Version { get; set; } = 2;
        public List<StoredAccountV2> Accounts { get; set; } = new();
    }

    /// <summary>
    /// PasswordCipher holds the Base64 DPAPI output of Encrypt, not the plain password.
    /// </summary>
    private sealed record StoredAccountV2(
        Guid Id,
        string Username,
        string PasswordCipher,
        string? DisplayName,
        bool IsDefault,
        bool IsEnabled);

    /// <summary>
    /// Shape of the older accounts.json; properties missing from the JSON keep these defaults.
    /// </summary>
    private sealed class StoredLegacy
    {
        public string Server { get; set; } = "";
        public int Port { get; set; }
        public string Username { get; set; } = "";
        public string PasswordCipher { get; set; } = "";
        public string? DisplayName { get; set; }
        public string Transport { get; set; } = "Udp";
    }
}
