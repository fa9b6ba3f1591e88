/*
 * Runs sipp as a one-call far end for the SIP tests. The constructor picks a local UDP port and
 * starts the far-end scenario on it. StartAsync then registers extension 2001 with the PBX at that
 * port for 60 s. FinishedLogAsync waits for the scenario to exit and returns what it logged.
 * DisposeAsync kills sipp if it is still running, unregisters with expiry 0 and deletes the log
 * file.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Telraria.Tests;

/// <summary>
/// sipp registered on the stand-in PBX as extension 2001, playing Scenarios/far-end.xml for one
/// call and logging what reached it (DTMF digits, REFER targets).
/// </summary>
public sealed class SippFarEnd : IAsyncDisposable
{
    public const string Extension = "2001";

    private readonly Process _process;
    private readonly string _address;
    private readonly int _port;
    private readonly string _log = Path.GetTempFileName();

    private SippFarEnd()
    {
        // The first IPv4 address the PBX host name resolves to, which sipp binds to and registers
        // from; First throws if there is none.
        _address = Dns.GetHostAddresses(PbxSession.Server).First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
        // Binding a UDP socket to port 0 lets the OS choose a port, which is read back and the
        // socket closed.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Parse(_address), 0)))
            _port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        // -m 1 stops sipp after one call. -timeout 30 with -timeout_error makes a stuck scenario
        // exit with a non-zero code.
        _process = Sipp("-sf", Scenario("far-end.xml"), "-i", _address, "-p", _port.ToString(), "-m", "1", "-s", Extension,
            "-trace_logs", "-log_file", _log, "-timeout", "30", "-timeout_error");
    }

    public static async Task<SippFarEnd> StartAsync()
    {
        var farEnd = new SippFarEnd();
        // 60 s covers one test; DisposeAsync later sends expiry 0 to remove the registration.
        await farEnd.RegisterAsync(60);
        return farEnd;
    }

    /// <summary>Waits for the scenario to end, asserts it passed and returns what it logged.</summary>
    public async Task<string> FinishedLogAsync()
    {
        using var cts = new CancellationTokenSource(PbxSession.Timeout);
        await _process.WaitForExitAsync(cts.Token);
        // Exit code 0 means the scenario completed. The token stops the wait after
        // PbxSession.Timeout (10 s).
        Assert.Equal(0, _process.ExitCode);
        return File.ReadAllText(_log);
    }

    private async Task RegisterAsync(int expires)
    {
        // register.xml is sent to the PBX on port 5060. The -key values tell it which port sipp
        // listens on and how long to register.
        using var register = Sipp($"{_address}:5060", "-sf", Scenario("register.xml"), "-i", _address, "-m", "1", "-s", Extension,
            "-au", Extension, "-ap", "senha" + Extension, "-key", "uas_port", _port.ToString(), "-key", "expires", expires.ToString(),
            "-timeout", "10", "-timeout_error");
        await register.WaitForExitAsync();
        if (register.ExitCode != 0) throw new InvalidOperationException($"sipp did not register {Extension}");
    }

    private static string Scenario(string name) => Path.Combine(AppContext.BaseDirectory, "Scenarios", name);

    private static Process Sipp(params string[] arguments)
    {
        var info = new ProcessStartInfo("sipp") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments.Append("-nostdin")) info.ArgumentList.Add(argument);
        var process = Process.Start(info)!;
        // Output is read asynchronously so the redirected pipes keep draining while sipp runs.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    public async ValueTask DisposeAsync()
    {
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
        // Unregisters even when the scenario failed, so 2001 is not left pointing at a closed
        // port.
        await RegisterAsync(0);
        File.Delete(_log);
    }
}
