using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace TripperSnipper;

/// <summary>
/// Cuts a region out into its own file.
///
/// <para><b>An MP3 cut from an MP3 comes from a frame copy, not a re-encode.</b> Decoding and
/// encoding again would recompress audio that already went through a lossy codec. This is
/// also why cut points land on frame boundaries (~26 ms).</para>
/// </summary>
public static class Exporter
{
    /// <summary>
    /// The labels follow the same four routes Export chooses between.
    /// </summary>
    public static string Describe(AudioDoc doc, ExportFormat format) =>
        format switch
        {
            ExportFormat.Mp3 when doc.IsMp3 => "MP3  ·  same quality, no re-encode",
            ExportFormat.Mp3 => "MP3  ·  192 kbps",
            ExportFormat.Wav when doc.IsWav => "WAV  ·  same quality, no re-encode",
            _ => "WAV  ·  16-bit, uncompressed"
        };

    public static void Export(string source, string target, double start, double end, ExportFormat format,
        IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        // Compared as full paths, ignoring case, so a relative path or a differently cased name
        // for the open file is still refused.
        if (Path.GetFullPath(source).Equals(Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Pick a different name. Saving over the file that's open would destroy it.");
        // This also rejects an empty cut, which no route could write.
        if (end <= start) throw new InvalidOperationException("The end has to be after the start.");

        string original = Path.GetExtension(source).ToLowerInvariant();
        // Every route writes here first; the target is replaced only once the whole cut has
        // succeeded.
        string part = target + ".trippersnipper-part";
        try
        {
            // The route depends on the source's extension, not its contents; frames or samples are
            // copied only when source and output formats match.
            if (format == ExportFormat.Mp3 && original == ".mp3") CopyMp3Frames(source, part, start, end, progress, cancel);
            else if (format == ExportFormat.Wav && original == ".wav") CopyWav(source, part, start, end, progress, cancel);
            else if (format == ExportFormat.Wav) DecodeToWav(source, part, start, end, progress, cancel);
            else EncodeMp3(source, part, start, end, progress, cancel);
            File.Move(part, target, true);
        }
        finally
        {
            if (File.Exists(part)) File.Delete(part);   // a cancelled or failed export leaves nothing behind
        }
        progress?.Report(1);
    }

    // ----------------------------------------------------------------- frame copy

    /// <summary>
    /// Copies the frames whose middle falls inside the cut. A frame's audio can begin in the
    /// bytes of earlier frames (<c>main_data_begin</c>, the "bit reservoir"); cutting the stream
    /// would lose those bytes, so enough of the frames just before the cut go in ahead of the
    /// first kept frame. A Xing header in the source is replaced by one that describes the cut.
    /// </summary>
    private static void CopyMp3Frames(string source, string target, double start, double end,
        IProgress<double>? progress, CancellationToken cancel)
    {
        using var input = File.OpenRead(source);
        using var output = File.Create(target);
        // Without a tag the stream is rewound so the first frame isn't skipped.
        var id3 = Id3v2Tag.ReadTag(input);
        if (id3 != null) output.Write(id3.RawData, 0, id3.RawData.Length);   // keeps the tags
        else input.Position = 0;

        double time = 0;
        bool atStart = true;
        bool wrote = false;
        // The source's Xing table describes the whole file; in a cut it would be wrong,
        // so its frame only serves as the template for a new one.
        Mp3Frame? xing = null;
        long xingAt = -1;
        var kept = new List<long>();
        var before = new Queue<Mp3Frame>();
        Mp3Frame frame;
        while ((frame = Mp3Frame.LoadFromStream(input)!) != null)
        {
            cancel.ThrowIfCancellationRequested();
            if (atStart)
            {
                atStart = false;
                // The leading header frame is never copied as audio: it becomes the template or is
                // dropped.
                if (XingHeader.LoadXingHeader(frame) != null)   // this file leads with a Xing header
                {
                    // Only a "Xing" frame without CRC and with room for the table is reused.
                    if (!Contains(frame.RawData, "Xing"u8) || !CanHoldXing(frame)) continue;
                    xing = frame;
                    continue;
                }
            }
            double seconds = (double)frame.SampleCount / frame.SampleRate;
            double center = time + seconds / 2;
            // A frame is kept when its midpoint lies in [start, end); the first frame past the end
            // stops the read.
            if (center >= end) break;
            if (center >= start)
            {
                if (!wrote)
                {
                    wrote = true;
                    if (xing != null)
                    {
                        xingAt = output.Position;
                        // Space for the new Xing frame is reserved ahead of the audio and filled
                        // in once the kept frames are known.
                        output.Write(new byte[xing.FrameLength]);
                    }
                    // Lead-in frames count among the kept frames in the Xing table.
                    foreach (var lead in LeadIn(before, MainDataBegin(frame)))
                    {
                        kept.Add(output.Position);
                        output.Write(lead.RawData, 0, lead.FrameLength);
                    }
                }
                kept.Add(output.Position);
                output.Write(frame.RawData, 0, frame.FrameLength);
            }
            else
            {
                // Frames rarely carry much reservoir, so a dozen deep is plenty.
                before.Enqueue(frame);
                if (before.Count > 12) before.Dequeue();
            }
            time += seconds;
            // For example, start 10 s, end 20 s and time 15 s gives 0.5; frames before the start
            // report 0.
            progress?.Report(Math.Clamp((time - start) / (end - start), 0, 1));
        }
        if (xingAt >= 0 && xing != null && kept.Count > 0)
        {
            // Jumping back to streamEnd leaves the stream where the writing ended.
            long streamEnd = output.Position;
            output.Position = xingAt;
            output.Write(BuildXing(xing, kept, xingAt, streamEnd));
            output.Position = streamEnd;
        }
    }

    /// <summary>
    /// How many earlier bytes a frame's audio reaches back into — <c>main_data_begin</c>, the
    /// first field of its side info:
    ///
    /// <code>  [  main_data_begin : 9  |  private : 3  |  scfsi : 4 per channel  ]</code>
    ///
    /// 8 bits for MPEG-2 and MPEG-2.5.
    /// </summary>
    private static int MainDataBegin(Mp3Frame frame)
    {
        byte[] raw = frame.RawData;
        int sideInfo = (raw[1] & 1) == 0 ? 6 : 4;           // the 2-byte CRC goes first when protected
        if ((raw[1] >> 3 & 3) != 3) return raw[sideInfo];   // MPEG-2/2.5: one 8-bit field
        // MPEG-1 spreads 9 bits over two bytes; for example, 0x80 then 0x80 gives 256 + 1 = 257.
        return raw[sideInfo] << 1 | raw[sideInfo + 1] >> 7;
    }

    /// <summary>
    /// The frames just before a frame whose reservoir was cut away: enough of them to cover
    /// the bytes it reaches back into — never more than were collected.
    /// </summary>
    private static List<Mp3Frame> LeadIn(Queue<Mp3Frame> before, int needBytes)
    {
        var pool = before.ToList();
        var taken = new List<Mp3Frame>();
        // Walks back from the newest collected frame until the payloads cover needBytes; Insert(0)
        // keeps the frames in stream order.
        for (int covered = 0, index = pool.Count - 1; index >= 0 && covered < needBytes; index--)
        {
            var f = pool[index];
            // The header, any CRC and the side info hold no main data, so they don't count toward
            // the reservoir.
            int mainDataAt = ((f.RawData[1] & 1) == 0 ? 6 : 4) + SideInfoLength(f.RawData);
            covered += f.FrameLength - mainDataAt;
            taken.Insert(0, f);
        }
        return taken;
    }

    private static bool Contains(byte[] data, ReadOnlySpan<byte> text) =>
        data.AsSpan().IndexOf(text) >= 0;

    /// <summary>How long a frame's side info is, in bytes.</summary>
    private static int SideInfoLength(byte[] header)
    {
        bool mpeg1 = (header[1] >> 3 & 3) == 3;
        bool mono = header[3] >> 6 == 3;
        // Channel mode 3 is mono; for example, an MPEG-1 stereo frame has 32 bytes of side info.
        return mpeg1 ? mono ? 17 : 32 : mono ? 9 : 17;
    }

    /// <summary>
    /// Whether a template frame can hold a Xing table: no CRC, and room for the
    /// header, the side info and the table.
    /// </summary>
    private static bool CanHoldXing(Mp3Frame frame) =>
        (frame.RawData[1] & 1) == 1 &&
        frame.FrameLength >= 4 + SideInfoLength(frame.RawData) + 116;

    /// <summary>
    /// A Xing table built from what this export actually kept — the frame count,
    /// the byte count and a seek table — written into the template frame's space
    /// rather than growing the frame.
    /// </summary>
    private static byte[] BuildXing(Mp3Frame template, List<long> offsets, long xingAt, long streamEnd)
    {
        // Same length as the reserved slot, so writing it back shifts none of the frames after it.
        byte[] data = new byte[template.FrameLength];
        void Int(int at, uint value)
        {
            data[at] = (byte)(value >> 24); data[at + 1] = (byte)(value >> 16);
            data[at + 2] = (byte)(value >> 8); data[at + 3] = (byte)value;
        }
        Array.Copy(template.RawData, data, 4);                  // the template's frame header
        int side = 4 + SideInfoLength(template.RawData);
        "Xing"u8.CopyTo(data.AsSpan(side));
        // The byte count starts at the Xing frame and includes it.
        long stream = streamEnd - xingAt;
        Int(side + 4, 7);                                       // flags: frames, bytes and TOC follow
        Int(side + 8, (uint)offsets.Count);
        Int(side + 12, (uint)stream);
        for (int i = 0; i < 100; i++)
        {
            // Entry i points at the frame i% of the way through the kept list, scaled to 0–255 of
            // the stream size; for example, with 1000 frames over 400000 bytes, entry 50 is frame
            // 500, and at byte 200000 that gives 128.
            long at = offsets[Math.Min(offsets.Count - 1, i * offsets.Count / 100)] - xingAt;
            data[side + 16 + i] = (byte)Math.Min(255, at * 256 / stream);
        }
        return data;
    }

    // ------------------------------------------------------------------- WAV copy

    private static void CopyWav(string source, string target, double start, double end,
        IProgress<double>? progress, CancellationToken cancel)
    {
        using var reader = new WaveFileReader(source);
        var format = reader.WaveFormat;
        // Rounds down to whole blocks so a cut never splits a sample frame; for example, 16-bit
        // stereo at 44.1 kHz is 176400 bytes/s with block 4, so 1.2345 s → 217765 → 217764.
        long Align(double seconds) =>
            Math.Clamp((long)(seconds * format.AverageBytesPerSecond) / format.BlockAlign * format.BlockAlign,
                0, reader.Length);
        long from = Align(start), to = Align(end);
        reader.Position = from;
        using var writer = new WaveFileWriter(target, format);
        byte[] buffer = new byte[format.BlockAlign * 16384];
        // A start past the data clamps both ends to the length, so nothing is copied and only the
        // WAV header is written.
        long remaining = to - from;
        while (remaining > 0)
        {
            cancel.ThrowIfCancellationRequested();
            int read = reader.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
            if (read <= 0) break;
            writer.Write(buffer, 0, read);
            remaining -= read;
            // to - from is positive whenever the loop runs, so this never divides by zero.
            progress?.Report(1 - (double)remaining / (to - from));
        }
    }

    // ------------------------------------------------------------- decode routes

    private static void DecodeToWav(string source, string target, double start, double end,
        IProgress<double>? progress, CancellationToken cancel)
    {
        using var reader = new AudioSource(source);
        var cut = Range(reader, start, end, progress, cancel);
        WaveFileWriter.CreateWaveFile16(target, cut);   // straight to float→16-bit PCM, no MediaFoundation
    }

    private static void EncodeMp3(string source, string target, double start, double end,
        IProgress<double>? progress, CancellationToken cancel)
    {
        // Media Foundation has to be started before its encoder is used.
        MediaFoundationApi.Startup();
        using var reader = new AudioSource(source);
        var cut = Range(reader, start, end, progress, cancel);
        var bits = new SampleToWaveProvider16(cut);
        // The encoder writes under its own .mp3 name, and only a finished file is moved onto the
        // target.
        string partial = target + ".mp3";
        try
        {
            MediaFoundationEncoder.EncodeToMp3(bits, partial, 192000);
            File.Move(partial, target, true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation passes through unwrapped, so Export sees it as a cancel rather than an
            // encoder failure.
            throw new InvalidOperationException(
                $"Windows' MP3 encoder couldn't take this audio ({reader.WaveFormat.SampleRate} Hz). Try exporting as WAV.", ex);
        }
        finally
        {
            if (File.Exists(partial)) File.Delete(partial);   // encoders sometimes leave a stub behind
        }
    }

    /// <summary>
    /// The samples of the cut region, reporting progress and honouring cancellation as they are read.
    /// </summary>
    private static ISampleProvider Range(AudioSource reader, double start, double end,
        IProgress<double>? progress, CancellationToken cancel)
    {
        // Seeking first makes Take count from the start of the cut.
        reader.CurrentTime = TimeSpan.FromSeconds(start);
        var range = new OffsetSampleProvider(reader) { Take = TimeSpan.FromSeconds(end - start) };
        // Counts samples across all channels; for example, 2.5 s at 48000 Hz stereo is 240000. It
        // is at least 1, so progress never divides by zero.
        long total = Math.Max(1, (long)((end - start) * reader.WaveFormat.SampleRate) * reader.WaveFormat.Channels);
        return new Watch(range, total, progress, cancel);
    }

    private sealed class Watch(ISampleProvider inner, long total, IProgress<double>? progress, CancellationToken cancel)
        : ISampleProvider
    {
        private long _done;
        public WaveFormat WaveFormat => inner.WaveFormat;
        public int Read(float[] buffer, int offset, int count)
        {
            // Checked on every read, so the writer or encoder pulling samples stops with
            // OperationCanceledException.
            cancel.ThrowIfCancellationRequested();
            int read = inner.Read(buffer, offset, count);
            _done += read;
            // Capped at 1 because total is truncated and can fall short of what Take delivers.
            progress?.Report(Math.Min(1, (double)_done / total));
            return read;
        }
    }
}
