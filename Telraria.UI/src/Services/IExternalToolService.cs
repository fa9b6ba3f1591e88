namespace Telraria.UI.Services;

public interface IExternalToolService
{
    /// <summary>
    /// Null when no executable was found.
    /// </summary>
    string? RustDeskPath { get; }
    bool IsRustDeskAvailable { get; }

    /// <summary>
    /// Attempts to launch RustDesk and returns true on success.
    /// Returns false when the executable could not be started.
    /// </summary>
    bool LaunchRustDesk();
}
