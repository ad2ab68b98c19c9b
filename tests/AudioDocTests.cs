using NAudio.Wave;

namespace TripperSnipper.Tests;

public class AudioDocTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("trippersnipper-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Progress that records every report at once, where Progress&lt;T&gt; would post them.</summary>
    private sealed class Record : List<double>, IProgress<double>
    {
        public void Report(double value) => Add(value);
    }

    /// <summary>
    /// 2 s of 8 kHz stereo: for the first second the right channel is the loud one, at -0.8, and
    /// for the second the left one is, at 0.2.
    /// </summary>
    private string LoudThenQuiet()
    {
        string path = Path.Combine(_dir, "Loud then quiet.WAV");
        using var writer = new WaveFileWriter(path, new WaveFormat(8000, 16, 2));
        for (int frame = 0; frame < 16000; frame++)
        {
            bool loud = frame < 8000;
            writer.WriteSample(loud ? 0.1f : 0.2f);
            writer.WriteSample(loud ? -0.8f : -0.05f);
        }
        return path;
    }

    [Fact]
    public void Load_finds_the_peak_of_each_5_ms()
    {
        var progress = new Record();
        var doc = AudioDoc.Load(LoudThenQuiet(), progress, CancellationToken.None);

        Assert.Equal(2, doc.Seconds, 9);
        Assert.Equal(400, doc.Peaks.Length);
        // The change comes at 1 s, between slots 199 and 200.
        Assert.Equal(0.8f, doc.Peaks[199], 3);
        Assert.Equal(0.2f, doc.Peaks[200], 3);
        Assert.Equal(0.8f, doc.MaxPeak, 3);
        Assert.True(doc.IsWav);
        Assert.False(doc.IsMp3);
        Assert.Equal("WAV · 8 kHz · stereo · 0:02.00", doc.Summary);
        Assert.Equal(1, progress[^1]);
    }

    [Fact]
    public void Load_reads_a_24_bit_extensible_wav()
    {
        // Half a second of 8 kHz stereo, the left channel at 0.5 for the first 5 ms, then quiet.
        string path = Path.Combine(_dir, "24-bit.wav");
        using (var writer = new WaveFileWriter(path, new WaveFormatExtensible(8000, 24, 2)))
        {
            for (int frame = 0; frame < 4000; frame++)
            {
                writer.WriteSample(frame < 40 ? 0.5f : 0.01f);
                writer.WriteSample(0.01f);
            }
        }
        var doc = AudioDoc.Load(path, null, CancellationToken.None);

        Assert.Equal(0.5, doc.Seconds, 9);
        Assert.Equal(0.5f, doc.Peaks[0], 3);
        Assert.Equal(0.01f, doc.Peaks[1], 3);
    }

    [Fact]
    public void Load_stops_when_cancelled()
    {
        string path = LoudThenQuiet();
        Assert.ThrowsAny<OperationCanceledException>(() => AudioDoc.Load(path, null, new CancellationToken(true)));
    }

    [Fact]
    public void Load_throws_for_a_wav_that_is_not_audio()
    {
        string path = Path.Combine(_dir, "notes.wav");
        File.WriteAllText(path, "not audio at all");
        Assert.Throws<FormatException>(() => AudioDoc.Load(path, null, CancellationToken.None));
    }
}
