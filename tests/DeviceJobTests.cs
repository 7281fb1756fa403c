/*
 * Runs each example job by name through ProgramRun and checks its exit code, its stdout and
 * stderr, and the device-state lines it emits. Running holds the state lines the assertions
 * compare and LastEmitted holds the final line, so a job that starts output and then shuts it down
 * is seen in both. Fixed-frequency jobs must report one settled state per configuration, while
 * scan jobs must report 100 hops, which Hops extracts and Cycle predicts. The error tests set the
 * USB device count to zero, leave out the WAV file or pass an unknown name. They also call
 * ShutdownDevice directly while capturing the native library's stderr through file descriptor 2.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using CSharp_Example;
using Xunit;
using static h2_api;

public class FfmJobTests
{
    [Fact]
    public void FfmCw_EmitsCwAt1GHzThenTurnsOutputOff()
    {
        ProgramRun run = ProgramRun.Of("ffm_cw");

        Assert.Equal(0, run.ExitCode);
        Assert.Equal(new[] { "dev 1 ch 0 port 0: RF on, running, 1000000000 Hz, -10 dBm, CW" }, run.Running);
        // The last emitted line shows RF off, so the job turns its output off before it ends.
        Assert.StartsWith("dev 1 ch 0 port 0: RF off", run.LastEmitted);
    }

    [Fact]
    public void FfmReconfig_RetunesFrom1To2GHz()
    {
        ProgramRun run = ProgramRun.Of("ffm_reconfig");

        Assert.Equal(0, run.ExitCode);
        // Distinct keeps first-appearance order, so repeated reports of one state collapse while
        // the order of 1 GHz before 2 GHz is still checked.
        Assert.Equal(new[]
        {
            "dev 1 ch 0 port 0: RF on, running, 1000000000 Hz, -10 dBm, CW",
            "dev 1 ch 0 port 0: RF on, running, 2000000000 Hz, -10 dBm, CW",
        }, run.Running.Distinct());
    }

    [Fact]
    public void FfmPlayback_LoopsThePulseAt125Msps()
    {
        ProgramRun run = ProgramRun.Of("ffm_playback");

        Assert.Equal(0, run.ExitCode);
        // The 250000 points are the 500000 shorts from GeneratePulse taken as I/Q pairs.
        Assert.Equal(new[] { "dev 1 ch 0 port 0: RF on, running, 1000000000 Hz, -10 dBm, waveform 1 (250000 points, 125000000 SPS, repeat -1)" },
            run.Running);
    }

    [Fact]
    public void FfmStream_SendsTheSine1000TimesAt50Msps()
    {
        ProgramRun run = ProgramRun.Of("ffm_stream");

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("1000000000 Hz, -10 dBm, real-time stream at 50000000 SPS", run.Running.Single());
        // 2500000000 points over 1000 sends is 2500000 points per send.
        Assert.EndsWith("real-time stream at 50000000 SPS, 2500000000 points sent", run.LastEmitted);
    }

    [Fact]
    public void FfmWavPlayback_PlaysTheFileAtItsOwnRate()
    {
        string folder = Directory.CreateTempSubdirectory("wav").FullName;
        // The job reads "filepath1" from the given folder. Its 600 shorts make 300 I/Q points, and
        // 2000000 is the header rate the job must pass on.
        CommonTests.WriteWav(Path.Combine(folder, "filepath1"), Enumerable.Range(0, 600).Select(i => (short)(i * 37)).ToArray(), 2000000);

        ProgramRun run = ProgramRun.Of("ffm_wav_playback", folder);

        Assert.Equal(0, run.ExitCode);
        Assert.Equal(new[] { "dev 1 ch 0 port 0: RF on, running, 1000000000 Hz, -10 dBm, waveform 1 (300 points, 2000000 SPS, repeat -1)" },
            run.Running);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void FfmMultiDevSync_OneBusTriggerStartsBothDevices()
    {
        ProgramRun run = ProgramRun.Of("ffm_multi_dev_sync");

        Assert.Equal(0, run.ExitCode);
        // One trigger must start both devices, each at its own frequency of 990 MHz and 1010 MHz
        // at 0 dBm.
        Assert.Equal(new[]
        {
            "dev 1 ch 0 port 0: RF on, running, 990000000 Hz, 0 dBm, waveform 1 (2500000 points, 125000000 SPS, repeat -1)",
            "dev 2 ch 0 port 0: RF on, running, 1010000000 Hz, 0 dBm, waveform 1 (2500000 points, 125000000 SPS, repeat -1)",
        }, run.Running);
    }
}

/// <summary>
/// Hops turns each Running line into "n of m: value", so a line without a scan point becomes ": "
/// and fails the comparison with Cycle.
/// </summary>
public class ScanJobTests
{
    /// <summary>The scan point that each trigger reached, as "point: value".</summary>
    static List<string> Hops(ProgramRun run) => run.Running
        .Select(line => Regex.Match(line, @"scan point (\d+ of \d+): (-?\d+) (Hz|dBm)"))
        .Select(hop => hop.Groups[1].Value + ": " + hop.Groups[2].Value).ToList();

    /// <summary>
    /// Builds the 100 hops a scan test expects, wrapping over the points: with 3 points the fourth
    /// entry is again "1 of 3" with value(0).
    /// </summary>
    static IEnumerable<string> Cycle(int points, Func<int, string> value) =>
        Enumerable.Range(0, 100).Select(i => $"{i % points + 1} of {points}: {value(i % points)}");

    [Fact]
    public void FscanCw_OneTriggerRunsTheSweep()
    {
        ProgramRun run = ProgramRun.Of("fscan_cw");

        Assert.Equal(0, run.ExitCode);
        // One trigger covers the whole sweep, so there is a single state line: 1 to 2 GHz in 100
        // MHz steps is 11 points, each held for 0.01 s.
        Assert.Equal(new[] { "dev 1 ch 0 port 0: RF on, running, sweep 1000000000 to 2000000000 Hz step 100000000 Hz dwell 0.01 s, -10 dBm, CW" },
            run.Running);
    }

    [Fact]
    public void FscanPlayback_EachTriggerHopsOnePoint()
    {
        ProgramRun run = ProgramRun.Of("fscan_playback");

        Assert.Equal(0, run.ExitCode);
        // Three points, 1.2, 1.3 and 1.4 GHz, are visited in turn across the 100 triggers.
        Assert.Equal(Cycle(3, i => (1200000000 + i * 100000000).ToString()), Hops(run));
        Assert.All(run.Running, line => Assert.EndsWith("-10 dBm, waveform 1 (250000 points, 125000000 SPS, repeat -1)", line));
        // Only the playback job prints this message, while the trigger variant hops the same way
        // without it.
        Assert.Contains("RF output started.", run.Output);
    }

    [Fact]
    public void FscanTrigger_HopsWithoutAStartMessage()
    {
        ProgramRun run = ProgramRun.Of("fscan_trigger");

        Assert.Equal(0, run.ExitCode);
        Assert.Equal(Cycle(3, i => (1200000000 + i * 100000000).ToString()), Hops(run));
        Assert.DoesNotContain("RF output started.", run.Output);
    }

    [Fact]
    public void FscanWavPlayback_HopsWithTheFileAtItsOwnRate()
    {
        string folder = Directory.CreateTempSubdirectory("wav").FullName;
        // The job reads "filepath" from the folder, and its 800 shorts make 400 points at 4000000
        // SPS.
        CommonTests.WriteWav(Path.Combine(folder, "filepath"), Enumerable.Range(0, 800).Select(i => (short)(i % 50)).ToArray(), 4000000);

        ProgramRun run = ProgramRun.Of("fscan_wav_playback", folder);

        Assert.Equal(0, run.ExitCode);
        // 11 points run from 1.0 to 2.0 GHz in 100 MHz steps, at −20 dBm.
        Assert.Equal(Cycle(11, i => (1000000000 + i * 100000000).ToString()), Hops(run));
        Assert.All(run.Running, line => Assert.EndsWith("-20 dBm, waveform 1 (400 points, 4000000 SPS, repeat -1)", line));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void LscanCw_OneTriggerRunsTheLevelSweep()
    {
        ProgramRun run = ProgramRun.Of("lscan_cw");

        Assert.Equal(0, run.ExitCode);
        // −30 to −10 dBm in 1 dB steps gives 21 levels, all at 1 GHz.
        Assert.Equal(new[] { "dev 1 ch 0 port 0: RF on, running, 1000000000 Hz, sweep -30 to -10 dBm step 1 dB dwell 0.01 s, CW" }, run.Running);
    }

    [Theory]
    [InlineData("lscan_playback")]
    [InlineData("lscan_trigger")]
    public void LscanPlayback_EachTriggerStepsOneLevel(string example)
    {
        ProgramRun run = ProgramRun.Of(example);

        Assert.Equal(0, run.ExitCode);
        // Cycle index i maps to level i − 30, so points 1 to 21 are −30 to −10 dBm, and both jobs
        // must produce the same hops.
        Assert.Equal(Cycle(21, i => (i - 30).ToString()), Hops(run));
        Assert.All(run.Running, line => Assert.Contains("1000000000 Hz, scan point", line));
        Assert.All(run.Running, line => Assert.EndsWith("waveform 1 (250000 points, 125000000 SPS, repeat -1)", line));
    }
}

public class DeviceErrorTests
{
    [Fact]
    public void DeviceInfoQuery_PrintsWhatTheDeviceReports()
    {
        // With the default single USB device, the query must print the reported values and close
        // with result 0.
        ProgramRun run = ProgramRun.Of("device_info_query");

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("USB device count: 1", run.Output);
        Assert.Contains("Channels: 1", run.Output);
        Assert.Contains("GNSS antenna: 0, constellations: 15, PPS output: 1", run.Output);
        Assert.Contains("Temperature: 40 C", run.Output);
        Assert.Contains("device_close(dev 1) = 0", run.Errors);
    }

    [Fact]
    public void DeviceInfoQuery_ExitsNonZeroWithoutUsbDevice()
    {
        // Passing "0" for the device count leaves no USB device to find.
        ProgramRun run = ProgramRun.Of("device_info_query", usbDevices: "0");

        Assert.NotEqual(0, run.ExitCode);
        Assert.Contains("No USB device found", run.Errors);
    }

    [Theory]
    [InlineData("ffm_cw")]
    [InlineData("ffm_reconfig")]
    [InlineData("ffm_playback")]
    [InlineData("ffm_stream")]
    [InlineData("ffm_wav_playback")]
    [InlineData("ffm_multi_dev_sync")]
    [InlineData("fscan_cw")]
    [InlineData("fscan_playback")]
    [InlineData("fscan_trigger")]
    [InlineData("fscan_wav_playback")]
    [InlineData("fscan_mod")]
    [InlineData("lscan_cw")]
    [InlineData("lscan_playback")]
    [InlineData("lscan_trigger")]
    [InlineData("am_mod")]
    [InlineData("fm_mod")]
    [InlineData("pm_mod")]
    [InlineData("digital_mod")]
    [InlineData("dsss_mod")]
    [InlineData("ofdm_mod")]
    [InlineData("awgn_mod")]
    [InlineData("multitone_mod")]
    [InlineData("pulse_mod")]
    [InlineData("rampsweep_mod")]
    public void Jobs_StopAtTheFailedOpenWithoutUsbDevice(string example)
    {
        // With the WAV files present, a WAV job too gets past its load.
        string folder = Directory.CreateTempSubdirectory("nousb").FullName;
        foreach (string name in new[] { "filepath", "filepath1" }) CommonTests.WriteWav(Path.Combine(folder, name), new short[8]);

        // With the device count at "0", every job's open fails.
        ProgramRun run = ProgramRun.Of(example, folder, "0");

        // Every job must exit with 255 after the failed open.
        Assert.Equal(255, run.ExitCode);
        // The last line the native library reported is the device_open_usb call, so no job calls
        // into the library after its open fails.
        Assert.StartsWith("h2_api stand-in: device_open_usb(", run.Errors.Split('\n').Last(line => line.StartsWith("h2_api stand-in: ")));
        Directory.Delete(folder, true);
    }

    [Theory]
    [InlineData("ffm_wav_playback")]
    [InlineData("fscan_wav_playback")]
    public void WavJobs_StopWhenTheFileIsMissing(string example)
    {
        string folder = Directory.CreateTempSubdirectory("nowav").FullName;

        ProgramRun run = ProgramRun.Of(example, folder);

        Assert.NotEqual(0, run.ExitCode);
        Assert.Contains("[ERROR] IQ WAV read failed", run.Errors);
        // The device was opened and is shut down cleanly: output goes off and device_close returns
        // 0, while no running state is ever reported.
        Assert.StartsWith("dev 1 ch 0 port 0: RF off", run.LastEmitted);
        Assert.Contains("device_close(dev 1) = 0", run.Errors);
        Assert.Empty(run.Running);
        // The non-recursive delete needs the folder to still be empty.
        Directory.Delete(folder);
    }

    [Fact]
    public void Program_RefusesANameThatIsNoExample()
    {
        // Common is a class in the program rather than an example, so the name is refused.
        ProgramRun run = ProgramRun.Of("Common");

        Assert.NotEqual(0, run.ExitCode);
        Assert.Contains("No example named Common", run.Errors);
    }

    /// <summary>
    /// These libc calls work on raw file descriptors and are used to redirect this process's
    /// stderr.
    /// </summary>
    [DllImport("libc")] static extern int dup(int fd);
    [DllImport("libc")] static extern int dup2(int from, int to);
    [DllImport("libc")] static extern int close(int fd);

    /// <summary>What the stand-in, loaded in this process, reports on stderr while the action runs.</summary>
    static string StandInReport(Action action)
    {
        string path = Path.GetTempFileName();
        using (FileStream file = File.OpenWrite(path))
        {
            // Saves a copy of fd 2 so that stderr can be restored after the action.
            int saved = dup(2);
            // Points fd 2 at the temp file, relying on the handle being the file descriptor on
            // Unix.
            dup2((int)file.SafeFileHandle.DangerousGetHandle(), 2);
            // The finally block restores stderr even if the action throws, then closes the saved
            // copy.
            try { action(); }
            finally { dup2(saved, 2); close(saved); }
        }
        // The file is read only after the using block has closed it.
        string report = File.ReadAllText(path);
        File.Delete(path);
        return report;
    }

    [Fact]
    public void ShutdownDevice_DoesNothingForAZeroHandleAndZeroesItOnClose()
    {
        IntPtr device = IntPtr.Zero;
        device_info info = new device_info();
        channel[] channels = new channel[8];
        // Opens a device in this process so that ShutdownDevice has a real handle to work on.
        Assert.Equal(0, device_open_usb(0, 1, ref device, channels, ref info));
        channel tx = channels[0];
        IntPtr none = IntPtr.Zero;

        // With a zero handle ShutdownDevice calls nothing, so the library writes nothing.
        Assert.Equal("", StandInReport(() => Common.ShutdownDevice(ref tx, ref none, true, true)));
        // With an open handle it turns output off through tx_config_output, closes the device with
        // result 0 and zeroes the handle through ref.
        string closing = StandInReport(() => Common.ShutdownDevice(ref tx, ref device, true));
        Assert.Contains("tx_config_output", closing);
        Assert.Contains("= 0", closing.Split('\n').First(line => line.Contains("device_close")));
        Assert.Equal(IntPtr.Zero, device);
        // A second shutdown on the zeroed handle reports nothing, so repeated calls reach no
        // library function.
        Assert.Equal("", StandInReport(() => Common.ShutdownDevice(ref tx, ref device)));
    }
}
