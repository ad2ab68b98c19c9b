using NAudio.Wave;

namespace TripperSnipper;

/// <summary>
/// A file decoded into float samples. WAV is read directly; everything else goes through
/// Media Foundation, Windows' own decoders, so what opens depends on the codecs Windows has.
/// </summary>
public sealed class AudioSource : ISampleProvider, IDisposable
{
    private readonly WaveStream _reader;
    private readonly ISampleProvider _samples;

    public AudioSource(string path)
    {
        // Chosen by the extension, as Exporter.Export chooses its route; a .wav that isn't one
        // throws here rather than falling through to Media Foundation.
        _reader = path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)
            ? new WaveFileReader(path)
            : new MediaFoundationReader(path);
        _samples = _reader.ToSampleProvider();
    }

    public WaveFormat WaveFormat => _samples.WaveFormat;

    public int Read(float[] buffer, int offset, int count) => _samples.Read(buffer, offset, count);

    /// <summary>Where the next Read starts. Setting it seeks.</summary>
    public TimeSpan CurrentTime
    {
        get => _reader.CurrentTime;
        set => _reader.CurrentTime = value;
    }

    public TimeSpan TotalTime => _reader.TotalTime;

    public void Dispose() => _reader.Dispose();
}
