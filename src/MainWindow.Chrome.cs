using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TripperSnipper;

// Everything outside the editor itself: the window title row, the about screen and keyboard shortcuts. Kept apart from the code that edits audio so that one stays free of window plumbing.
public partial class MainWindow
{
    /// <summary>
    /// Hooked to PreviewKeyDown, so this runs before a focused TextBox sees the key, hence the
    /// check further down.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        var modifiers = Keyboard.Modifiers;
        // Exact match, so Ctrl+Shift+O is left alone. The Ctrl shortcuts come before the text-box
        // check, so they still work while typing.
        if (modifiers == ModifierKeys.Control && e.Key == Key.O)
        {
            this.PickFile();
            e.Handled = true;
            return;
        }
        if (modifiers == ModifierKeys.Control && e.Key == Key.S)
        {
            this.ExportAsync();
            e.Handled = true;
            return;
        }

        // Plain keys belong to a time box while one is being typed in.
        if (Keyboard.FocusedElement is TextBox || modifiers != ModifierKeys.None || this._doc == null)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Space:
                this.TogglePlay();
                break;
            case Key.P:
                this.PlayCut();
                break;
            case Key.E:
                this.PlayEnd();
                break;
            case Key.I:
                this.SetStartHere();
                break;
            case Key.O:
                this.SetEndHere();
                break;
            case Key.Home:
                this.Seek(Wave.SelStart);
                Wave.Reveal(Wave.SelStart);
                break;
            case Key.End:
                this.Seek(Wave.SelEnd);
                Wave.Reveal(Wave.SelEnd);
                break;
            case Key.Left:
                // One-second steps, clamped to the file's bounds.
                this.Seek(Math.Max(0, Wave.Playhead - 1));
                break;
            case Key.Right:
                this.Seek(Math.Min(this._doc.Seconds, Wave.Playhead + 1));
                break;
            // Unlisted keys stay unhandled and pass on to the focused control.
            default:
                return;
        }
        e.Handled = true;
    }

    private void About_Click(object sender, RoutedEventArgs e) => Dialogs.About(this);

    private void Website_Click(object sender, RoutedEventArgs e) => Native.Open("https://vendor.example");
}
