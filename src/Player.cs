using NAudio;
using NAudio.Utils;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace TripperSnipper;

/// <summary>
/// Plays the open file through Windows' audio output. Opening a file doesn't touch the device;
/// each Play opens a fresh output, so a machine with no audio output fails in Play.
/// </summary>
public sealed class Player : IDisposable
{
    private AudioSource? _source;

    /// <summary>The output of the current play, playing or paused; null otherwise.</summary>
    private WaveOutEvent? _output;

    /// <summary>Where the current play started; the device counts what it played from here.</summary>
    private double _from;

    /// <summary>Position while there is no output: the park point, or where a play ran out.</summary>
    private double _parked;

    /// <summary>
    /// Raised on the thread that called Play, and only when a play runs out by itself.
    /// </summary>
    public event Action? Finished;

    public bool IsPlaying => _output?.PlaybackState == PlaybackState.Playing;
    public bool IsPaused => _output?.PlaybackState == PlaybackState.Paused;

    /// <summary>
    /// Seconds into the file of the sound coming out. The device's count is used rather than the
    /// reader's position, which runs ahead by the buffered audio.
    /// </summary>
    public double Position => _output is { } output ? _from + output.GetPositionTimeSpan().TotalSeconds : _parked;

    /// <summary>
    /// Makes <paramref name="path"/> the file to play. The new file opens before anything stops,
    /// so one that won't open throws and leaves the old file playing or playable.
    /// </summary>
    public void Open(string path)
    {
        var source = new AudioSource(path);
        Release();
        _source?.Dispose();
        _source = source;
        _parked = 0;
    }

    /// <summary>
    /// Plays from <paramref name="from"/> up to <paramref name="to"/> seconds, or to the end of
    /// the file for double.PositiveInfinity, replacing whatever was playing.
    /// </summary>
    public void Play(double from, double to)
    {
        var source = _source ?? throw new InvalidOperationException("No file is open for playback.");
        Release();
        source.CurrentTime = TimeSpan.FromSeconds(from);
        // Take counts from the seek, so it holds the length to play: from 10 to 12.5 takes 2.5 s.
        ISampleProvider samples = double.IsPositiveInfinity(to)
            ? source
            : new OffsetSampleProvider(source) { Take = TimeSpan.FromSeconds(to - from) };
        // Made here so that its stopped event comes back through this thread's synchronization
        // context, the UI thread's.
        var output = new WaveOutEvent();
        // Subscribed before Play: a play that runs out at once takes the handlers as they are then.
        output.PlaybackStopped += OnStopped;
        try
        {
            output.Init(samples);
            output.Play();
        }
        catch
        {
            output.Dispose();
            throw;
        }
        _from = from;
        _output = output;
    }

    public void Pause() => _output?.Pause();

    /// <summary>WaveOutEvent's Play carries on from where a paused output stopped.</summary>
    public void Resume() => _output?.Play();

    /// <summary>No sound, neither playing nor paused, with the position at <paramref name="t"/>.</summary>
    public void Park(double t)
    {
        _parked = t;
        try
        {
            Release();
        }
        catch (MmException)
        {
            // Called from MainWindow's catch block, so a device that fails even to stop is let go.
        }
    }

    /// <summary>
    /// Stops whatever plays, without raising Finished. The file stays open, so a load that fails
    /// after this leaves the old file playable.
    /// </summary>
    public void Close() => Release();

    /// <summary>Stops whatever plays and lets go of the file.</summary>
    public void Dispose()
    {
        Release();
        _source?.Dispose();
        _source = null;
    }

    private void OnStopped(object? sender, StoppedEventArgs e)
    {
        // An output stopped on purpose (parked, closed or replaced) is no longer _output by the
        // time its event arrives, so only a play that ran out gets this far.
        if (!ReferenceEquals(sender, _output))
        {
            return;
        }
        _parked = Position;
        Release();
        Finished?.Invoke();
    }

    /// <summary>Stops and lets go of the current output, if any, without raising Finished.</summary>
    private void Release()
    {
        var output = _output;
        _output = null;
        output?.Dispose();
    }
}
