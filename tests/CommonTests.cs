/*
 * Tests the WAV and IQ helpers in Common against files and arrays built on the spot. WriteWav lays
 * out a minimal RIFF/WAVE file, and each test can change its fmt fields, its extra chunks and its
 * declared data size. LoadIqWav is then checked for the rate it reports, its per-channel DC
 * removal, its read limit, its chunk skipping and the inputs it refuses. ExtendIqToMinimum
 * receives a pinned array through the Extend helper, while RemoveDc and GeneratePulse are checked
 * on small worked arrays. Each test instance owns a fresh temp folder, and Dispose deletes that
 * folder with everything in it.
 */
using System.Runtime.InteropServices;
using System.Text;
using CSharp_Example;
using Xunit;

public class CommonTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("common").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>Writes a RIFF/WAVE file: a fmt chunk, the extra chunks given, then data.</summary>
    internal static string WriteWav(string path, short[] samples, uint rate = 1000, ushort format = 1, ushort channels = 2,
        ushort bits = 16, byte[] chunkBeforeData = null, bool withData = true, uint? declaredDataBytes = null)
    {
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size field stays zero and is never patched, so only the chunk sizes describe
        // the layout.
        writer.Write(0u);
        writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        // The fmt body is 16 bytes: format, channels, rate, byte rate, block align and bits, with
        // no extension.
        writer.Write(16u);
        writer.Write(format);
        writer.Write(channels);
        writer.Write(rate);
        // Byte rate is rate × channels × bits / 8, for example 1000 × 2 × 16 / 8 = 4000.
        writer.Write(rate * channels * bits / 8u);
        writer.Write((ushort)(channels * bits / 8));
        writer.Write(bits);
        // The chunk is written verbatim, so the caller supplies its id, its size and any pad byte.
        if (chunkBeforeData != null) writer.Write(chunkBeforeData);
        if (withData)
        {
            writer.Write(Encoding.ASCII.GetBytes("data"));
            // The size defaults to two bytes per short, but declaredDataBytes may claim more than
            // is written, for example 400 for 5 shorts.
            writer.Write(declaredDataBytes ?? (uint)(samples.Length * 2));
            foreach (short sample in samples) writer.Write(sample);
        }
        return path;
    }

    [Fact]
    public void LoadIqWav_ReadsStereo16BitWithItsRateAndRemovesDc()
    {
        string path = WriteWav(Path.Combine(folder, "iq.wav"), new short[] { 110, -40, 90, -60, 130, -20, 70, -80 }, 48000);

        Assert.True(Common.LoadIqWav(path, -1, out short[] data, out double rate));

        Assert.Equal(48000.0, rate);
        Assert.Equal(new short[] { 10, 10, -10, -10, 30, 30, -30, -30 }, data);
    }

    [Fact]
    public void LoadIqWav_ReadTimeLimitsTheFramesRead()
    {
        string path = WriteWav(Path.Combine(folder, "long.wav"), new short[200], 1000);

        // 200 shorts are 100 frames at 1000 Hz, and a read time of 20 yields 20 frames, which is
        // 40 shorts.
        Assert.True(Common.LoadIqWav(path, 20, out short[] data, out _));

        Assert.Equal(40, data.Length);
    }

    [Fact]
    public void LoadIqWav_SkipsAnOddSizedChunkWithItsPadByte()
    {
        // The LIST body is 3 bytes plus one pad byte, so the reader must skip 4 bytes to reach the
        // data chunk.
        byte[] odd = Encoding.ASCII.GetBytes("LIST").Concat(BitConverter.GetBytes(3u)).Concat(new byte[] { 1, 2, 3, 0 }).ToArray();
        string path = WriteWav(Path.Combine(folder, "odd.wav"), new short[] { 5, 7, -5, -7 }, chunkBeforeData: odd);

        // Each channel here already averages zero, so DC removal leaves the samples as written,
        // and a read time of 0 still returns all of them.
        Assert.True(Common.LoadIqWav(path, 0, out short[] data, out _));

        Assert.Equal(new short[] { 5, 7, -5, -7 }, data);
    }

    [Fact]
    public void LoadIqWav_StopsAtTheEndOfAShortDataChunkWithWholePairs()
    {
        // The header claims 400 bytes but only 5 shorts follow, and the reader keeps the 4 that
        // form whole I/Q pairs.
        string path = WriteWav(Path.Combine(folder, "short.wav"), new short[] { 1, 2, 3, 4, 5 }, declaredDataBytes: 400);

        Assert.True(Common.LoadIqWav(path, -1, out short[] data, out _));

        Assert.Equal(4, data.Length);
    }

    [Theory]
    [InlineData("float format")]
    [InlineData("one channel")]
    [InlineData("8 bits")]
    [InlineData("no data chunk")]
    [InlineData("missing file")]
    public void LoadIqWav_RefusesWhatIsNotStereo16BitPcm(string fault)
    {
        string path = Path.Combine(folder, "bad.wav");
        short[] samples = { 1, 2, 3, 4 };
        switch (fault)
        {
            // Format 3 is IEEE float in WAV, not PCM.
            case "float format": WriteWav(path, samples, format: 3); break;
            case "one channel": WriteWav(path, samples, channels: 1); break;
            case "8 bits": WriteWav(path, samples, bits: 8); break;
            case "no data chunk": WriteWav(path, samples, withData: false); break;
        }

        Assert.False(Common.LoadIqWav(path, -1, out short[] data, out double rate));

        // Every refusal, including the absent file that no case writes, leaves an empty array and
        // a zero rate.
        Assert.Empty(data);
        Assert.Equal(0.0, rate);
    }

    static short[] Extend(short[] iq, int length, int minimumPoints)
    {
        // The array is pinned so the address handed over stays valid during the call, and the
        // handle is freed even if the call throws.
        GCHandle pin = GCHandle.Alloc(iq, GCHandleType.Pinned);
        try { return Common.ExtendIqToMinimum(pin.AddrOfPinnedObject(), length, minimumPoints); }
        finally { pin.Free(); }
    }

    [Fact]
    public void ExtendIqToMinimum_RepeatsWholeCopiesAndDropsAnOddTrailingShort()
    {
        // Dropping the odd 9 leaves 2 points from the five shorts. That is below the minimum of 3,
        // so the points are repeated whole, giving 4 points or 8 shorts. The second case already
        // meets its minimum and comes back as a single copy.
        Assert.Equal(new short[] { 1, 2, 3, 4, 1, 2, 3, 4 }, Extend(new short[] { 1, 2, 3, 4, 9 }, 5, 3));
        Assert.Equal(new short[] { 1, 2, 3, 4 }, Extend(new short[] { 1, 2, 3, 4 }, 4, 1));
    }

    [Fact]
    public void ExtendIqToMinimum_GivesEmptyForZeroPointerOrLength()
    {
        Assert.Empty(Common.ExtendIqToMinimum(IntPtr.Zero, 4, 8));
        Assert.Empty(Extend(new short[] { 1, 2 }, 0, 8));
    }

    [Fact]
    public void RemoveDc_SubtractsTheMeanOfTheWindowOnly()
    {
        short[] data = { 10, 20, 30, 40, 100, 100 };

        Common.RemoveDc(data, 2);

        Assert.Equal(new short[] { -10, -10, 10, 10, 80, 70 }, data);
    }

    [Fact]
    public void GeneratePulse_ClampsTheDutyCycle()
    {
        short[] full = Common.GeneratePulse(1.5);
        Assert.Equal(500000, full.Length);
        Assert.Equal(250000, full.Where((sample, i) => i % 2 == 0 && sample == 32766).Count());
        Assert.All(Common.GeneratePulse(-0.5), sample => Assert.Equal(0, sample));
    }
}
