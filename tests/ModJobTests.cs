using Xunit;

/// <summary>
/// The modulation jobs: the IQ generated from the profile, extended to at least 131072 points and
/// played in a loop at the generated rate on the example's carrier.
/// </summary>
static class ModJob
{
    public static void AssertPlays(string example, string carrier, int generated, double rate)
    {
        ProgramRun run = ProgramRun.Of(example);

        Assert.Equal(0, run.ExitCode);
        Assert.Contains($"= 0, {generated} points at {rate} SPS", run.Errors);
        int played = (131072 + generated - 1) / generated * generated;
        Assert.Equal(new[] { $"dev 1 ch 0 port 0: RF on, running, {carrier}, waveform 1 ({played} points, {rate} SPS, repeat -1)" }, run.Running);
    }
}

public class AnalogModJobTests
{
    [Theory]
    // One period of the modulation in 64 samples.
    [InlineData("am_mod", "1000000000 Hz, -10 dBm", 64, 6.4e6)]
    [InlineData("fm_mod", "1000000000 Hz, -10 dBm", 64, 64e6)]
    [InlineData("pm_mod", "1000000000 Hz, -20 dBm", 64, 64e3)]
    [InlineData("fscan_mod", "sweep 1000000000 to 1500000000 Hz step 100000000 Hz dwell 1 s, -10 dBm", 64, 6.4e6)]
    // A 2 ms period in 1000 samples.
    [InlineData("pulse_mod", "1000000000 Hz, -10 dBm", 1000, 500e3)]
    // 1 ms at 2.5 x the 20 MHz span.
    [InlineData("rampsweep_mod", "1000000000 Hz, -10 dBm", 50000, 50e6)]
    public void PlaysTheGeneratedLoop(string example, string carrier, int generated, double rate) =>
        ModJob.AssertPlays(example, carrier, generated, rate);
}

public class DigitalModJobTests
{
    [Theory]
    // 32768 symbols at 4 samples a symbol, 12.8 Msym/s.
    [InlineData("digital_mod", "1000000000 Hz, -10 dBm", 131072, 51.2e6)]
    // 1024 symbols at 8 samples a symbol, 1 Msym/s.
    [InlineData("dsss_mod", "1000000000 Hz, -10 dBm", 8192, 8e6)]
    // 100 symbols of 256 + 25 samples, then 1 ms idle, at 20 MSPS.
    [InlineData("ofdm_mod", "1000000000 Hz, -10 dBm", 48100, 20e6)]
    // 10 ms at a rate equal to the 40 MHz bandwidth.
    [InlineData("awgn_mod", "1000000000 Hz, 0 dBm", 400000, 40e6)]
    // One 1 us period of the 1 MHz spacing in 20 samples for 5 tones.
    [InlineData("multitone_mod", "1000000000 Hz, -10 dBm", 20, 20e6)]
    public void PlaysTheGeneratedLoop(string example, string carrier, int generated, double rate) =>
        ModJob.AssertPlays(example, carrier, generated, rate);
}
