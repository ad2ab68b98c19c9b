using System.Globalization;
using NAudio.Wave;

namespace TripperSnipper;

/// <summary>
/// An opened file: its waveform envelope, its length and what the window says about it. The
/// whole file is decoded once, on load; playback and export read the file again.
/// </summary>
public sealed class AudioDoc
{
    /// <summary>What the open dialog offers.</summary>
    public static string[] Extensions { get; } = { ".mp3", ".wav", ".m4a", ".aac", ".wma", ".flac" };

    /// <summary>
    /// One peak per 5 ms: 200 a second.
    /// </summary>
    private const int PeaksPerSecond = 200;

    internal AudioDoc(string path, float[] peaks, double seconds, WaveFormat format)
    {
        Path = path;
        Peaks = peaks;
        MaxPeak = peaks.Length > 0 ? peaks.Max() : 0;
        Seconds = seconds;
        string channels = format.Channels switch { 1 => "mono", 2 => "stereo", var n => n + " channels" };
        // For example, 44100 Hz gives "44.1 kHz" and 11025 Hz gives "11.025 kHz".
        string rate = (format.SampleRate / 1000.0).ToString("0.###", CultureInfo.InvariantCulture);
        Summary = $"{Extension.TrimStart('.').ToUpperInvariant()} · {rate} kHz · {channels} · {Time.Format(seconds)}";
    }

    /// <summary>
    /// Index p is the largest absolute sample of any channel from p × 0.005 s up to
    /// (p + 1) × 0.005 s.
    /// </summary>
    public float[] Peaks { get; }

    /// <summary>The largest of the Peaks; 0 for silence.</summary>
    public float MaxPeak { get; }

    public double Seconds { get; }

    /// <summary>The path as given. It hides System.IO.Path in here.</summary>
    public string Path { get; }

    public string FileName => System.IO.Path.GetFileName(Path);

    /// <summary>One line for the title bar, for example "MP3 · 44.1 kHz · stereo · 3:25.40".</summary>
    public string Summary { get; }

    // The same test as Exporter.Export's, so the labels and the default format match its route.
    private string Extension => System.IO.Path.GetExtension(Path).ToLowerInvariant();
    public bool IsMp3 => Extension == ".mp3";
    public bool IsWav => Extension == ".wav";

    /// <summary>
    /// Decodes the whole file, reporting progress from 0 to 1. Throws OperationCanceledException
    /// once <paramref name="cancel"/> is set, and whatever the decoder throws for a file it can't
    /// read.
    /// </summary>
    public static AudioDoc Load(string path, IProgress<double>? progress, CancellationToken cancel)
    {
        using var source = new AudioSource(path);
        var format = source.WaveFormat;
        int channels = format.Channels;
        // A tenth of a second a buffer, in whole sample frames.
        var buffer = new float[Math.Max(1, format.SampleRate / 10) * channels];
        var peaks = new List<float>();
        double total = source.TotalTime.TotalSeconds;
        long frames = 0;
        while (true)
        {
            cancel.ThrowIfCancellationRequested();
            int read = source.Read(buffer, 0, buffer.Length);
            if (read <= 0)
            {
                break;
            }
            for (int i = 0; i < read; i++)
            {
                // Frame f starts at f / rate seconds, so it falls in peak f × 200 / rate; for
                // example, at 44100 Hz frame 441 is 0.01 s in, peak 2.
                int p = (int)((frames + i / channels) * PeaksPerSecond / format.SampleRate);
                while (peaks.Count <= p)
                {
                    peaks.Add(0);
                }
                float level = Math.Abs(buffer[i]);
                if (level > peaks[p])
                {
                    peaks[p] = level;
                }
            }
            frames += read / channels;
            // TotalTime is only an estimate for some decoders, hence the cap; a TotalTime of 0
            // gives infinity, so 1.
            progress?.Report(Math.Min(1, frames / (double)format.SampleRate / total));
        }
        progress?.Report(1);
        return new AudioDoc(path, peaks.ToArray(), frames / (double)format.SampleRate, format);
    }
}
