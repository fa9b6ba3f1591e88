/*
 * Looks for a RustDesk executable once, at construction, and starts it on request through the
 * shell. Four fixed install paths are checked in order, then the App Paths registry entry under
 * HKLM; the first existing file wins.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Logging;

namespace Telraria.UI.Services;

public sealed class ExternalToolService : IExternalToolService
{
    private readonly ILogger<ExternalToolService> _logger;

    public ExternalToolService(ILogger<ExternalToolService> logger)
    {
        _logger = logger;
        RustDeskPath = DetectRustDesk();
        if (RustDeskPath != null)
        {
            _logger.LogInformation("RustDesk detected at {Path}", RustDeskPath);
        }
    }

    /// <summary>
    /// Null when nothing was found at construction; detection is not repeated.
    /// </summary>
    public string? RustDeskPath { get; }

    /// <summary>
    /// The file is checked again on every read, so removing RustDesk after startup makes this false
    /// and LaunchRustDesk return false.
    /// </summary>
    public bool IsRustDeskAvailable => RustDeskPath != null && File.Exists(RustDeskPath);

    public bool LaunchRustDesk()
    {
        if (!IsRustDeskAvailable)
            return false;
        try
        {
            // Start failures are logged and reported as false instead of thrown.
            Process.Start(new ProcessStartInfo
            {
                FileName = RustDeskPath!,
                UseShellExecute = true
            });
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to launch RustDesk");
            return false;
        }
    }

    private static string? DetectRustDesk()
    {
        // Default installation paths on Windows.
        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RustDesk", "rustdesk.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "RustDesk", "rustdesk.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "RustDesk", "rustdesk.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "Local", "RustDesk", "rustdesk.exe")
        };
        foreach (var candidate in candidates)
        {
            if (!string.IsNullOrEmpty(candidate) && File.Exists(candidate))
                return candidate;
        }

        // Registry App Paths entry as fallback.
        try
        {
            // Any exception from the registry lookup is ignored and detection returns null.
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\rustdesk.exe");
            var value = key?.GetValue(null) as string;
            if (!string.IsNullOrEmpty(value) && File.Exists(value))
                return value;
        }
        catch
        {
            // ignore
        }

        return null;
    }
}
