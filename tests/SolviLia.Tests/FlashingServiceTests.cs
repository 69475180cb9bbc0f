/*
 * Tests FlashingService.FlashAsync against a shell script written in place of avrdude at
 * FlashingService.AvrdudeExe. Setup writes that script, a config file and a one-line hex into the
 * firmware folder and returns the hex path. Flash runs FlashAsync and collects the progress
 * percentages and log lines passed to its two callbacks. The hex file's name chooses how the
 * script behaves: success, a verification error with exit code 1, or a five-second sleep that
 * cancellation has to cut short.
 */
using SolviLia.Services;

namespace SolviLia.Tests;

public class FlashingServiceTests
{
    /// <summary>
    /// Setup creates this folder before it writes the stub to FlashingService.AvrdudeExe.
    /// </summary>
    private static readonly string Dir = Path.Combine(AppContext.BaseDirectory, "Firmware", "avrdude");

    // Stands in for avrdude: prints progress like it does, fails when the hex is "bad.hex" and hangs
    // on "slow.hex".
    private const string Script = """
        #!/bin/sh
        echo "Reading | ################ | 100% 0.01s"
        echo "Writing | ########         | 50% 0.20s" >&2
        echo "Writing | ################ | 100% 0.40s"
        case "$*" in *bad.hex*) echo "avrdude: verification error" >&2; exit 1;; *slow.hex*) sleep 5;; esac
        exit 0
        """;

    private static string Setup(string hexName)
    {
        Directory.CreateDirectory(Dir);
        // Carriage returns are stripped so the shebang line and the case statement stay valid
        // shell when the source has Windows line endings.
        File.WriteAllText(FlashingService.AvrdudeExe, Script.Replace("\r", ""));
        // On Unix the stub must carry the execute bit, or the service cannot start it.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(FlashingService.AvrdudeExe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.WriteAllText(FlashingService.AvrdudeConf, "# conf\n");
        var hex = Path.Combine(FlashingService.FirmwareFolder, hexName);
        File.WriteAllText(hex, ":00000001FF\n");
        return hex;
    }

    private static async Task<(bool ok, List<int> progress, List<string> log)> Flash(string hex, CancellationToken token = default)
    {
        var progress = new List<int>();
        var log = new List<string>();
        // Each list is locked inside its callback so that calls arriving from more than one thread
        // cannot corrupt it.
        bool ok = await FlashingService.FlashAsync("COM7", "atmega328p", "arduino", 115200, hex,
            p => { lock (progress) progress.Add(p); }, l => { lock (log) log.Add(l); }, token);
        return (ok, progress, log);
    }

    [Fact]
    public async Task FlashRunsAvrdudeAndReportsProgressAndTheExitCodeVerdict()
    {
        var (ok, progress, log) = await Flash(Setup("uno.hex"));

        Assert.True(ok);
        // The 50% line goes to stderr and the two 100% lines go to stdout, so their arrival order
        // is not fixed and the values are sorted before comparing; the Reading line's 100% is
        // counted too.
        Assert.Equal(new[] { 50, 100, 100 }, progress.Order());
        // The first log line must be the command line the service echoes before it starts the
        // process.
        Assert.StartsWith("Running: " + FlashingService.AvrdudeExe, log[0]);
        Assert.Contains("-p atmega328p -c arduino -b 115200 -P COM7 -U flash:w:", log[0]);
        Assert.Contains("Writing | ################ | 100% 0.40s", log);

        (ok, _, log) = await Flash(Setup("bad.hex"));
        Assert.False(ok);
        Assert.Contains("avrdude: verification error", log);
    }

    [Fact]
    public async Task FlashWithoutAvrdudeFailsWithItsOwnMessage()
    {
        var hex = Setup("uno.hex");
        // With the stub gone, no process runs, so no progress is reported and the log holds only
        // the service's own error line.
        File.Delete(FlashingService.AvrdudeExe);

        var (ok, progress, log) = await Flash(hex);

        Assert.False(ok);
        Assert.Empty(progress);
        Assert.Equal(new[] { $"[ERROR] avrdude.exe not found: {FlashingService.AvrdudeExe}" }, log);
    }

    [Fact]
    public async Task CancelledFlashThrowsInsteadOfReportingAFailure()
    {
        // The token fires after 500 ms while the stub sleeps for 5 s, so FlashAsync must throw
        // instead of returning false.
        using var cancel = new CancellationTokenSource(500);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Flash(Setup("slow.hex"), cancel.Token));
    }
}
