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
        _samples = Samples(_reader).ToSampleProvider();
    }

    /// <summary>
    /// The reader itself, or for a WAVE_FORMAT_EXTENSIBLE header (24-bit and multichannel WAVs
    /// from many tools) the same bytes under the encoding that header names, since
    /// ToSampleProvider only reads plain PCM and float. The SubFormat GUID starts 6 bytes into the
    /// extra data and opens with that encoding's tag: for example, 01 00 gives PCM and 03 00 float.
    /// </summary>
    private static IWaveProvider Samples(WaveStream reader)
    {
        if (reader.WaveFormat is not WaveFormatExtraData { Encoding: WaveFormatEncoding.Extensible } format)
        {
            return reader;
        }
        var encoding = (WaveFormatEncoding)BitConverter.ToUInt16(format.ExtraData, 6);
        // Reads through the reader, so seeking it with CurrentTime moves this too.
        return new RawSourceWaveStream(reader, WaveFormat.CreateCustomFormat(encoding, format.SampleRate,
            format.Channels, format.AverageBytesPerSecond, format.BlockAlign, format.BitsPerSample));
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
