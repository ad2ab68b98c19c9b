using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace TripperSnipper;

// The editor surface only: opening, editing the cut, playback and the export itself. Title-bar buttons and keyboard shortcuts are in MainWindow.Chrome.cs.
public partial class MainWindow : Window
{
    private AudioDoc _doc;
    private CancellationTokenSource _loading;  // cancels the decode behind the current load

    /// True while an export is running. The controls lock out for the duration so the user can't edit a cut that is already being written.
    private bool _exporting;

    /// Guards the scrollbar against feedback: moving the bar pans the view, which refreshes the bar back to the same place.
    private bool _syncingScroll;

    /// Remembered on save so "show in folder" lands on the right file.
    private string _lastExport;

    private readonly Player _player = new Player();
    /// <summary>
    /// Render priority keeps playhead updates in step with drawing; 30 ms is about 33 updates a
    /// second. ShowPlayState starts it and OnTick stops it.
    /// </summary>
    private readonly DispatcherTimer _tick = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(30) };

    public MainWindow()
    {
        this.InitializeComponent();

        // Dark caption bar to match the rest of the window.
        Native.DarkTitleBar(this);

        Wave.SelectionChanged += _ => this.ShowSelection();
        Wave.SeekRequested += Seek;
        Wave.ViewChanged += this.SyncScroll;

        // Playback ran out, so leave the head where the player stopped and flip the label back to
        // PLAY.
        this._player.Finished += () =>
        {
            Wave.Playhead = this._player.Position;
            this.ShowPlayState();
        };

        this._tick.Tick += (_, _) => this.OnTick();

        // A typed time commits when the box loses focus or Enter is pressed, clamped into range.
        foreach (var box in new[] { this.StartBox, this.EndBox })
        {
            // Each iteration captures its own box, so each handler refers to the right one.
            box.LostKeyboardFocus += (_, _) => this.CommitBox(box);
            box.PreviewKeyDown += this.Box_KeyDown;
            box.GotKeyboardFocus += (_, _) =>

                // Whole value selected, so typing replaces it.
                box.SelectAll();
        }
        this.Drop += this.Window_Drop;
        this.DragOver += (_, e) =>
        {
            e.Effects = DroppedFile(e) != null
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            // Handled is needed for the Effects set here to decide the drag cursor.
            e.Handled = true;
        };
        this.PreviewKeyDown += this.Window_KeyDown;
        this.Closed += (_, _) =>
        {
            this._loading?.Cancel();
            this._player.Dispose();
        };

        this.ShowDocState();
    }

    public AudioDoc Doc => this._doc;

    // Loading

    private void Open_Click(object sender, RoutedEventArgs e) => PickFile();

    private void PickFile()
    {
        if (_exporting)
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Open audio",
            Filter = "Audio files|" + string.Join(";", AudioDoc.Extensions.Select(x => "*" + x)) + "|All files|*.*",
        };
        if (this._doc != null)
        {
            dialog.InitialDirectory = Path.GetDirectoryName(this._doc.Path);
        }
        if (dialog.ShowDialog(this) == true)
        {
            this.LoadAsync(dialog.FileName);
        }
    }

    public async Task LoadAsync(string path)
    {
        if (_exporting)
        {
            return;
        }

        // Each load owns a fresh token source stored in _loading. Later code compares its own
        // source with _loading to tell whether a newer load has taken over.
        this._loading?.Cancel();
        var cancel = new CancellationTokenSource();
        this._loading = cancel;
        // Whatever was playing belongs to the old file, so it stops before decoding starts. The
        // label follows at once: a load that then fails leaves the old file on screen, and a PAUSE
        // label left over from it would stand over a stopped player.
        this._player.Close();
        this._tick.Stop();
        this.ShowPlayState();

        this.LoadingText.Text = "READING  " + Path.GetFileName(path).ToUpperInvariant();
        this.LoadingBar.Value = 0;
        this.LoadingPanel.Visibility = Visibility.Visible;
        this.DropHint.Visibility = Visibility.Collapsed;
        this.StatusText.Text = "";
        this.ShowFileButton.Visibility = Visibility.Collapsed;

        AudioDoc doc;
        try
        {
            var progress = new Progress<double>(p =>
            {
                // Progress posts to the UI thread later, so a report from a superseded load can
                // arrive after a newer load began; drop it.
                if (this._loading == cancel)
                {
                    this.LoadingBar.Value = p;
                }
            });
            doc = await Task.Run(() => AudioDoc.Load(path, progress, cancel.Token), cancel.Token);

            // Cancelled by a newer load, or by closing, while the decode finished. Leave the
            // window to whatever came after.
            if (cancel.IsCancellationRequested)
            {
                return;
            }

            this._player.Open(path);
            // _doc is replaced only after both the decode and the player open succeed, so a
            // failure leaves it as it was.
            this._doc = doc;
        }
        catch (OperationCanceledException)
        {
            return; // superseded by a later load
        }
        catch (Exception ex)
        {
            // A failure from a load that was already superseded stays silent.
            if (this._loading != cancel)
            {
                return;
            }
            this.LoadingPanel.Visibility = Visibility.Collapsed;
            // Called after collapsing LoadingPanel, since ShowDocState reads its visibility to
            // decide on the drop hint.
            this.ShowDocState();
            Dialogs.Info(this, "Couldn't open that file", $"{Path.GetFileName(path)} doesn't look like audio Windows can read.\n\n{ex.Message}");
            return;
        }

        this.LoadingPanel.Visibility = Visibility.Collapsed;
        this.Wave.Doc = this._doc;
        this.Title = this._doc.FileName + " - Tripper Snipper";
        this.FileTitle.Text = this._doc.FileName;
        this.FileInfo.Text = this._doc.Summary;

        // Default format follows the source, so a WAV stays a WAV unless MP3 is picked.
        this.FormatBox.Items.Clear();
        foreach (var option in new[] { ExportFormat.Mp3, ExportFormat.Wav })
        {
            this.FormatBox.Items.Add(new ComboBoxItem { Content = Exporter.Describe(this._doc, option), Tag = option });
        }
        // Index 1 is WAV, following the order the items were added in above.
        this.FormatBox.SelectedIndex = this._doc.IsWav ? 1 : 0;

        this.ShowDocState();
        this.ShowSelection();
        this.ShowPlayState();

        // The waveform takes the keyboard so the shortcuts work straight away rather than going into a time box.
        this.Wave.Focus();
    }

    /// First file on a drag, provided it exists. Anything else dropped along with it is ignored.
    private static string DroppedFile(DragEventArgs e) =>
        e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files && File.Exists(files[0]) ? files[0] : null;

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (DroppedFile(e) is { } path)
        {
            this.LoadAsync(path);
        }
    }

    // State

    /// Controls that need a file to act on. One place so they stay consistent.
    private void ShowDocState()
    {
        var open = this._doc != null;
        // The hint stays hidden while reading, so callers must collapse LoadingPanel first for it
        // to reappear.
        this.DropHint.Visibility = open || LoadingPanel.IsVisible ? Visibility.Collapsed : Visibility.Visible;

        foreach (UIElement control in new UIElement[] { this.PlayButton, this.PlayCutButton, this.PlayEndButton, this.StartBox, this.EndBox, this.SetStartButton, this.SetEndButton, this.FormatBox, this.ExportButton, this.ZoomRow })
        {
            // During an export everything is locked, even with a file open.
            control.IsEnabled = open && !_exporting;
        }

        this.OpenButton.IsEnabled = !_exporting;
    }

    /// Refreshes the two time boxes and the cut length so they all agree.
    private void ShowSelection()
    {
        if (this._doc == null)
        {
            return;
        }

        // Don't overwrite a box while it's being typed in.
        if (!this.StartBox.IsKeyboardFocused)
        {
            this.StartBox.Text = Time.Format(Wave.SelStart);
        }
        if (!this.EndBox.IsKeyboardFocused)
        {
            this.EndBox.Text = Time.Format(Wave.SelEnd);
        }
        this.LengthText.Text = Time.Format(Wave.SelEnd - Wave.SelStart);
    }

    /// Parse the box's text back and snap to the window. A nonsense value just restores the last good one.
    private void CommitBox(TextBox box)
    {
        if (this._doc == null)
        {
            return;
        }
        if (Time.TryParse(box.Text, out var seconds))
        {
            // Goes through SetSelection so the same rules apply as dragging: at least a 0.01s span, and in bounds.
            if (ReferenceEquals(box, this.StartBox))
            {
                // Start stays at least 0.01 s before the end. With the end at 20.00, a typed 25
                // gives 19.99.
                Wave.SetSelection(Math.Min(seconds, Wave.SelEnd - WaveformView.MinLength), Wave.SelEnd);
            }
            else
            {
                Wave.SetSelection(Wave.SelStart, Math.Max(seconds, Wave.SelStart + WaveformView.MinLength));
            }
        }

        // Reformat whatever we ended up with, so "2:5.4" comes back as "2:05.4" instead of sitting there half typed.
        box.Text = Time.Format(ReferenceEquals(box, this.StartBox) ? Wave.SelStart : Wave.SelEnd);
        // This updates the other box and the cut length. The box just committed is skipped while
        // it still has focus, hence the direct write above.
        this.ShowSelection();
    }

    private void Box_KeyDown(object sender, KeyEventArgs e)
    {
        var box = (TextBox)sender;
        switch (e.Key)
        {
            case Key.Enter:
                this.CommitBox(box);
                box.SelectAll(); // so what they type next replaces the clamped value
                e.Handled = true;
                break;
            case Key.Escape:
                // Throw away the typing, put the current value back and hand the keyboard to the waveform.
                box.Text = Time.Format(ReferenceEquals(box, this.StartBox) ? Wave.SelStart : Wave.SelEnd);
                // The text is restored first, so the commit that runs as focus leaves re-applies
                // the current value rather than the discarded typing.
                this.Wave.Focus();
                e.Handled = true;
                break;
            case Key.Up or Key.Down:

                // Nudge by a tenth of a second, or a whole second with Shift.
                double step = (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 1.0 : 0.1)
                    * (e.Key == Key.Up ? 1 : -1);
                if (ReferenceEquals(box, this.StartBox))
                {
                    // Clamped like a typed value: with start 10.00 and end 10.05, Up gives 10.04,
                    // not 10.10.
                    Wave.SetSelection(Math.Min(Wave.SelStart + step, Wave.SelEnd - WaveformView.MinLength), Wave.SelEnd);
                }
                else
                {
                    Wave.SetSelection(Wave.SelStart, Math.Max(Wave.SelEnd + step, Wave.SelStart + WaveformView.MinLength));
                }
                // The box keeps focus, so ShowSelection won't refresh it.
                box.Text = Time.Format(ReferenceEquals(box, this.StartBox) ? Wave.SelStart : Wave.SelEnd);
                box.SelectAll();
                e.Handled = true;
                break;
        }
    }

    // Markers

    private void SetStart_Click(object sender, RoutedEventArgs e) => this.SetStartHere();
    private void SetEnd_Click(object sender, RoutedEventArgs e) => this.SetEndHere();

    /// Starts the cut at the playhead, pushing the end out if it would come before it.
    private void SetStartHere()
    {
        if (this._doc == null)
        {
            return;
        }
        var at = this.Wave.Playhead;
        // With the end at 20 and the playhead at 30, the cut becomes 30 to 30.01.
        Wave.SetSelection(at, Math.Max(Wave.SelEnd, at + WaveformView.MinLength));
    }

    /// Ends the cut at the playhead, pulling the start back if it would come after it.
    private void SetEndHere()
    {
        if (this._doc == null)
        {
            return;
        }
        var at = this.Wave.Playhead;
        // With the start at 40 and the playhead at 35, the cut becomes 34.99 to 35.
        Wave.SetSelection(Math.Min(Wave.SelStart, at - WaveformView.MinLength), at);
    }

    /// Sets the whole cut at once.
    public void SetCut(double start, double end)
    {
        Wave.SetSelection(start, end);
        this.ShowSelection();
    }

    // Playback

    private void Play_Click(object sender, RoutedEventArgs e) => this.TogglePlay();

    /// Play/pause in place. If the head has run to the end of the file, the next press starts again from the cut's start.
    private void TogglePlay()
    {
        if (this._doc == null)
        {
            return;
        }

        this.Audio(() =>
        {
            if (this._player.IsPlaying)
            {
                this._player.Pause();
            }
            else if (this._player.IsPaused)
            {
                this._player.Resume();
            }
            else
            {
                // Parked at the very end means start over from the cut's start.
                this._player.Play(Wave.Playhead >= this._doc.Seconds - 0.05 ? Wave.SelStart : Wave.Playhead,
                    double.PositiveInfinity);
            }
        });
        this.ShowPlayState();
    }

    /// Runs a player action, so a machine with no audio output gets a message instead of a crash.
    private void Audio(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            // After the failed action, put the player back at the head, stopped.
            this._player.Park(Wave.Playhead);
            Dialogs.Info(this, "Can't play sound", $"Windows wouldn't open an audio output. Check that speakers or headphones are connected.\n\n{ex.Message}");
        }
    }

    /// Play just the part that would be kept.
    private void PlayCut_Click(object sender, RoutedEventArgs e) => this.PlayCut();
    public void PlayCut()
    {
        if (this._doc == null)
        {
            return;
        }

        this.Audio(() => this._player.Play(Wave.SelStart, Wave.SelEnd));
        Wave.Reveal(Wave.SelStart);
        this.ShowPlayState();
    }

    /// The tail of the cut, for judging where it ends. Three seconds unless the selection is shorter than that.
    private void PlayEnd_Click(object sender, RoutedEventArgs e) => this.PlayEnd();

    private void PlayEnd()
    {
        if (this._doc == null)
        {
            return;
        }
        // This takes the last three seconds. A 10 to 20 cut plays from 17, and a 10 to 11.5 cut
        // plays all of it from 10.
        var from = Math.Max(Wave.SelStart, Wave.SelEnd - 3);
        this.Audio(() => this._player.Play(from, Wave.SelEnd));
        Wave.Reveal(Wave.SelEnd);
        this.ShowPlayState();
    }

    /// Clicking the waveform. Carries on from the new spot if it was playing, since stopping because you moved the head would be unexpected.
    private void Seek(double t)
    {
        if (this._player.IsPlaying)
        {
            // Restart from t with no end, as TogglePlay does.
            this.Audio(() => this._player.Play(t, double.PositiveInfinity));
        }
        else
        {
            this._player.Park(t);
        }
        Wave.Playhead = t;
        this.ShowPlayState();
    }

    /// Follows the player's position while it plays, and stops itself once it doesn't.
    private void OnTick()
    {
        var t = this._player.Position;
        Wave.Playhead = t;
        this.PlayheadText.Text = Time.Format(t);
        if (this._player.IsPlaying)
        {
            Wave.Reveal(t);
        }
        else
        {
            // Stops once playback ends; ShowPlayState starts it again.
            this._tick.Stop();
        }
    }

    private void ShowPlayState()
    {
        var playing = this._player.IsPlaying;
        this.PlayLabel.Text = playing ? "❚❚  PAUSE" : "▶  PLAY";
        this.PlayheadText.Text = Time.Format(Wave.Playhead);
        if (playing)
        {
            this._tick.Start();
        }
    }

    // Zoom and pan

    private void SyncScroll()
    {
        this._syncingScroll = true;
        var window = Wave.ViewLength;
        var duration = Wave.Duration;
        this.ViewScroll.Minimum = 0;
        // For a 120 s file showing 30 s, Maximum is 90 and ViewportSize is 30, so the thumb fills
        // a quarter of the track.
        this.ViewScroll.Maximum = Math.Max(0, duration - window);
        this.ViewScroll.ViewportSize = window;
        // A page moves 90% of the view, leaving a little overlap for context; an arrow moves 10%.
        this.ViewScroll.LargeChange = window * 0.9;
        this.ViewScroll.SmallChange = window * 0.1;
        this.ViewScroll.Value = Wave.ViewStart;

        // Nothing to pan across until you've zoomed in, so the bar stays hidden but keeps its space.
        this.ViewScroll.Visibility = duration - window > 0.000001 ? Visibility.Visible : Visibility.Hidden;
        this._syncingScroll = false;
    }

    // Scrolling pans the view; SyncScroll feeding the Value back in doesn't count.
    private void ViewScroll_Scroll(object sender, ScrollEventArgs e)
    {
        if (!this._syncingScroll)
        {
            Wave.SetView(this.ViewScroll.Value, Wave.ViewLength);
        }
    }

    /// Zooming keeps the playhead in place when it's on screen, otherwise the middle of the view.
    private double ZoomCentre => Wave.Playhead >= Wave.ViewStart && Wave.Playhead <= Wave.ViewEnd
        ? Wave.Playhead : (Wave.ViewStart + Wave.ViewEnd) / 2;

    private void ZoomIn_Click(object sender, RoutedEventArgs e) => Wave.ZoomAround(ZoomCentre, 0.5);

    private void ZoomOut_Click(object sender, RoutedEventArgs e) => Wave.ZoomAround(ZoomCentre, 2);

    private void ZoomCut_Click(object sender, RoutedEventArgs e) => Wave.ShowSelection();

    private void ShowAll_Click(object sender, RoutedEventArgs e) => Wave.ShowAll();

    // Export

    private void Export_Click(object sender, RoutedEventArgs e) => this.ExportAsync();

    private async Task ExportAsync()
    {
        if (this._doc == null || this._exporting)
        {
            return;
        }

        // Pick up anything still typed into the boxes
        this.CommitBox(this.StartBox);
        this.CommitBox(this.EndBox);

        // LoadAsync always fills FormatBox and selects an item, so with a file open this cast has
        // an item to work on.
        var format = (ExportFormat)((ComboBoxItem)this.FormatBox.SelectedItem).Tag;
        var ext = format == ExportFormat.Mp3 ? ".mp3" : ".wav";

        var dialog = new SaveFileDialog
        {
            Title = "Save the trimmed audio",
            InitialDirectory = Path.GetDirectoryName(this._doc.Path),
            FileName = Path.GetFileNameWithoutExtension(this._doc.Path) + " (trimmed)" + ext,
            DefaultExt = ext,
            Filter = format == ExportFormat.Mp3 ? "MP3 audio|*.mp3" : "WAV audio|*.wav",
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        var target = dialog.FileName;

        // Never overwrite the file being edited.
        if (Path.GetFullPath(target).Equals(Path.GetFullPath(this._doc.Path), StringComparison.OrdinalIgnoreCase))
        {
            Dialogs.Info(this, "Pick a different name", "That's the file you're editing. Save the trimmed version under a new name so the original stays safe.");
            return;
        }

        // Set before the first await, so a second Ctrl+S or a load can't start meanwhile.
        this._exporting = true;
        this.ShowDocState();
        this.StatusText.Text = "Saving...";
        this.ShowFileButton.Visibility = Visibility.Collapsed;
        this.ExportBar.Value = 0;
        this.ExportBar.Visibility = Visibility.Visible;

        var progress = new Progress<double>(p => this.ExportBar.Value = p);
        // Read into locals on the UI thread, because the background export must not touch the
        // window or its controls.
        var source = this._doc.Path;
        var start = Wave.SelStart;
        var end = Wave.SelEnd;

        try
        {
            await Task.Run(() => Exporter.Export(source, target, start, end, format, progress));

            this._lastExport = target;
            this.StatusText.Text = "Saved " + Time.Format(end - start) + " to " + Path.GetFileName(target);
            this.ShowFileButton.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            this.StatusText.Text = "Not saved.";
            Dialogs.Info(this, "Couldn't save", ex.Message);
        }
        finally
        {
            // Runs on success and failure alike, so the controls always unlock.
            this._exporting = false;
            this.ExportBar.Visibility = Visibility.Collapsed;
            this.ShowDocState();
        }
    }


    private void ShowFile_Click(object sender, RoutedEventArgs e)
    {
        // The saved file may have been moved or deleted since.
        if (this._lastExport != null && File.Exists(this._lastExport))
        {
            // "/select," opens the folder with the file highlighted. The quotes keep a path with
            // spaces as one argument.
            Process.Start("explorer.exe", $"/select,\"{this._lastExport}\"");
        }
    }
}
