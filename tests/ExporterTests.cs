using System.Text;
using NAudio.Wave;

namespace TripperSnipper.Tests;

public class ExporterTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("trippersnipper-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // MPEG-1 Layer III, no CRC, 128 kbps, 44.1 kHz, stereo: 417 bytes and 1152 samples, about
    // 26.12 ms a frame, with 4 header bytes and 32 of side info before the main data.
    private const int FrameLength = 417;

    /// <summary>A frame marked with <paramref name="mark"/> in its last byte.</summary>
    private static byte[] Frame(int mark, int mainDataBegin = 0)
    {
        var frame = new byte[FrameLength];
        new byte[] { 0xFF, 0xFB, 0x90, 0x00 }.CopyTo(frame, 0);
        // main_data_begin is the first 9 bits of the side info.
        frame[4] = (byte)(mainDataBegin >> 1);
        frame[5] = (byte)((mainDataBegin & 1) << 7);
        frame[^1] = (byte)mark;
        return frame;
    }

    /// <summary>A leading header frame: "Xing" or "Info" where the side info ends.</summary>
    private static byte[] HeaderFrame(string tag)
    {
        var frame = Frame(255);
        Encoding.ASCII.GetBytes(tag).CopyTo(frame, 36);
        return frame;
    }

    private string Write(string name, params IEnumerable<byte[]> parts)
    {
        string path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, parts.SelectMany(p => p).ToArray());
        return path;
    }

    private static int[] Marks(byte[] data, int from) =>
        Enumerable.Range(0, (data.Length - from) / FrameLength).Select(i => (int)data[from + (i + 1) * FrameLength - 1]).ToArray();

    [Fact]
    public void Mp3_copy_keeps_the_tag_rewrites_Xing_and_leads_in_the_reservoir()
    {
        // An ID3v2.3 tag with 10 bytes of padding.
        byte[] tag = [.. "ID3"u8, 3, 0, 0, 0, 0, 0, 10, .. new byte[10]];
        // Frame 19's audio begins 500 bytes back, in frames 17 and 18 (381 bytes of main data each).
        var frames = Enumerable.Range(0, 40).Select(i => Frame(i, i == 19 ? 500 : 0));
        string source = Write("song.mp3", [tag, HeaderFrame("Xing"), .. frames]);
        string target = Path.Combine(_dir, "cut.mp3");

        // Midpoints in [0.5, 0.7) s are frames 19 to 26.
        Exporter.Export(source, target, 0.5, 0.7, ExportFormat.Mp3);

        byte[] cut = File.ReadAllBytes(target);
        Assert.Equal(tag, cut[..tag.Length]);
        Assert.Equal(Enumerable.Range(17, 10), Marks(cut, tag.Length + FrameLength));
        using var stream = new MemoryStream(cut) { Position = tag.Length };
        var xing = XingHeader.LoadXingHeader(Mp3Frame.LoadFromStream(stream));
        Assert.Equal(10, xing.Frames);
        Assert.Equal(11 * FrameLength, xing.Bytes);
    }

    [Fact]
    public void Mp3_copy_drops_an_Info_header()
    {
        string source = Write("song.mp3", [HeaderFrame("Info"), .. Enumerable.Range(0, 10).Select(i => Frame(i))]);
        string target = Path.Combine(_dir, "cut.mp3");

        // Midpoints below 0.1 s are frames 0 to 3.
        Exporter.Export(source, target, 0, 0.1, ExportFormat.Mp3);

        byte[] cut = File.ReadAllBytes(target);
        Assert.Equal(4 * FrameLength, cut.Length);
        Assert.Equal([0, 1, 2, 3], Marks(cut, 0));
    }

    [Fact]
    public void Wav_copy_is_block_aligned_and_holds_the_cut()
    {
        string source = Path.Combine(_dir, "song.wav");
        using (var writer = new WaveFileWriter(source, new WaveFormat(8000, 16, 2)))
        {
            for (short frame = 0; frame < 8000; frame++)
            {
                writer.WriteSamples([frame, (short)-frame], 0, 2);
            }
        }
        string target = Path.Combine(_dir, "cut.wav");

        // 32000 bytes/s in blocks of 4: 0.12345 s is byte 3950.4, down to 3948, frame 987.
        Exporter.Export(source, target, 0.12345, 0.5, ExportFormat.Wav);

        using var reader = new WaveFileReader(target);
        Assert.Equal((4000 - 987) * 4, reader.Length);
        var first = reader.ReadNextSampleFrame();
        Assert.Equal(987, first[0] * 32768, 3);
        Assert.Equal(-987, first[1] * 32768, 3);
    }

    [Fact]
    public void Export_refuses_the_open_file_and_an_empty_cut_and_leaves_nothing()
    {
        string source = Write("Song.mp3", Frame(0));
        // The open file under a relative path and in other case.
        string same = Path.Combine(Path.GetRelativePath(Environment.CurrentDirectory, _dir), "SONG.MP3");
        Assert.Throws<InvalidOperationException>(() => Exporter.Export(source, same, 0, 1, ExportFormat.Mp3));

        string target = Path.Combine(_dir, "cut.mp3");
        Assert.Throws<InvalidOperationException>(() => Exporter.Export(source, target, 1, 1, ExportFormat.Mp3));
        // A cancelled export fails after its part file was made.
        Assert.ThrowsAny<OperationCanceledException>(() =>
            Exporter.Export(source, target, 0, 1, ExportFormat.Mp3, null, new CancellationToken(true)));

        Assert.Equal([source], Directory.GetFiles(_dir));
    }

    [Fact]
    public void Describe_names_the_route_Export_takes()
    {
        var format = new WaveFormat(44100, 2);
        var mp3 = new AudioDoc("song.MP3", [], 1, format);
        var wav = new AudioDoc("song.wav", [], 1, format);

        Assert.Equal("MP3  ·  same quality, no re-encode", Exporter.Describe(mp3, ExportFormat.Mp3));
        Assert.Equal("MP3  ·  192 kbps", Exporter.Describe(wav, ExportFormat.Mp3));
        Assert.Equal("WAV  ·  same quality, no re-encode", Exporter.Describe(wav, ExportFormat.Wav));
        Assert.Equal("WAV  ·  16-bit, uncompressed", Exporter.Describe(mp3, ExportFormat.Wav));
    }
}
