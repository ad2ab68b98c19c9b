/*
 * Builds modal dialogs in the app's own window style. Confirm and Info both go through Show, which
 * lays out a title, wrapped body text and a right-aligned button row, blocks until the window
 * closes, and reports whether the confirm button was clicked. BuildAbout assembles a centered
 * column of text lines and link buttons and returns the window unshown; About simply shows it
 * modally. Brushes, button styles, the window style and the glow effect are all looked up by key
 * in the application's resources, so they depend on those keys being defined there.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TripperSnipper;

/// <summary>App-styled dialogs.</summary>
public static class Dialogs
{
    /// <summary>
    /// True only when the yes button is clicked; the cancel button or closing the window leaves the
    /// result false. With danger set, the yes button takes the danger style and no longer answers
    /// to Enter.
    /// </summary>
    public static bool Confirm(Window owner, string title, string text, string yesLabel, bool danger = false)
        => Show(owner, title, text, yesLabel, "CANCEL", danger);

    /// <summary>
    /// With no cancel label, the single OK button doubles as the cancel button, and the bool from
    /// Show is thrown away.
    /// </summary>
    public static void Info(Window owner, string title, string text) =>
        Show(owner, title, text, "OK", null, false);

    /// <summary>
    /// Blocks until the About window is closed.
    /// </summary>
    public static void About(Window owner) => BuildAbout(owner).ShowDialog();

    /// <summary>
    /// Hands back the built window without showing it, so a caller can show it or inspect it.
    /// </summary>
    public static Window BuildAbout(Window owner)
    {
        var window = new Window
        {
            Title = "About Tripper Snipper",
            Width = 380,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            Style = (Style)Application.Current.Resources["LorvarelWindow"]
        };
        // Applied while the window is still unshown, before any caller shows it.
        Native.DarkTitleBar(window);

        var stack = new StackPanel { Margin = new Thickness(28, 26, 28, 22) };
        var wordmark = Line("TRIPPER SNIPPER", "Text", 24, 0, bold: true);
        wordmark.Effect = (System.Windows.Media.Effects.Effect)Application.Current.Resources["Glow"];
        stack.Children.Add(wordmark);
        stack.Children.Add(Line("A U D I O   C U T T E R", "Dim", 9.5, 6, bold: false));
        stack.Children.Add(Line("Version " + App.VersionText, "Text2", 13, 22));
        stack.Children.Add(Line("By Sam Rowan", "Text2", 13, 6));
        stack.Children.Add(Line("LORVAREL Studios", "Dim", 11.5, 6));
        var discord = new Button
        {
            Content = "JOIN THE DISCORD",
            Style = (Style)Application.Current.Resources["BaseButton"],
            Width = 200, Margin = new Thickness(0, 8, 0, 0),
            ToolTip = "https://discord.gg/example"
        };
        discord.Click += (_, _) => Native.Open("https://discord.gg/example");
        var visit = new Button
        {
            Content = "VISIT LORVAREL.EXAMPLE",
            Style = (Style)Application.Current.Resources["PrimaryButton"],
            Width = 200, Margin = new Thickness(0, 22, 0, 0),
            ToolTip = "https://lorvarel.example"
        };
        visit.Click += (_, _) => Native.Open("https://lorvarel.example");
        // Added ahead of the button built just above, so this one sits higher in the column.
        stack.Children.Add(visit);
        stack.Children.Add(discord);
        var support = new Button
        {
            Content = "☕ SUPPORT ON KO-FI",
            Style = (Style)Application.Current.Resources["BaseButton"],
            Width = 200, Margin = new Thickness(0, 8, 0, 0),
            ToolTip = "https://ko-fi.com/example"
        };
        support.Click += (_, _) => Native.Open("https://ko-fi.com/example");
        stack.Children.Add(support);
        var license = new Button
        {
            Content = "LICENSE AGREEMENT",
            Style = (Style)Application.Current.Resources["BaseButton"],
            Width = 200,
            Margin = new Thickness(0, 8, 0, 0)
        };
        // The license window gets this About window as its owner, so it stacks over it rather than
        // over the main window.
        license.Click += (_, _) => LORVARELStudios.Shared.LorvarelEulaWindow.ShowReadOnly(window, "Tripper Snipper");
        stack.Children.Add(license);
        // CLOSE has no click handler; as the cancel button it closes the window when it was opened
        // with ShowDialog.
        stack.Children.Add(new Button
        {
            Content = "CLOSE", Width = 200, Margin = new Thickness(0, 8, 0, 0), IsCancel = true
        });
        window.Content = stack;
        return window;
    }

    private static bool Show(Window owner, string title, string text, string yesLabel, string? noLabel, bool danger)
    {
        var window = new Window
        {
            Title = "Tripper Snipper",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = owner.IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Style = (Style)Application.Current.Resources["LorvarelWindow"]
        };
        // A hidden owner, for example before the main window appears, is not set as owner, and the
        // dialog centers on the screen instead.
        if (owner.IsVisible) window.Owner = owner;
        Native.DarkTitleBar(window);

        var stack = new StackPanel { Margin = new Thickness(26, 22, 26, 20) };
        stack.Children.Add(new TextBlock
        {
            Text = title, FontSize = 16, FontWeight = FontWeights.Bold,
            Foreground = (Brush)Application.Current.Resources["Text"],
            // Long titles wrap instead of running off past the window edge.
            TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.None
        });
        stack.Children.Add(new TextBlock
        {
            Text = text, Foreground = (Brush)Application.Current.Resources["Text2"],
            TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.None, LineHeight = 20,
            Margin = new Thickness(0, 12, 0, 0)
        });

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 22, 0, 0)
        };
        // Captured by the yes button's handler; any other way of closing leaves it false.
        bool result = false;
        if (noLabel != null)
            buttons.Children.Add(new Button { Content = noLabel, MinWidth = 100, IsCancel = true });
        // IsDefault is off for danger dialogs so Enter cannot confirm a destructive action; with
        // no cancel button, this button takes the cancel role so Escape still works.
        var yes = new Button
        {
            Content = yesLabel, MinWidth = 110, Margin = new Thickness(8, 0, 0, 0),
            IsDefault = !danger, IsCancel = noLabel == null,
            Style = (Style)Application.Current.Resources[danger ? "DangerButton" : "PrimaryButton"]
        };
        // Result is set before Close, since ShowDialog returns as soon as the window closes.
        yes.Click += (_, _) => { result = true; window.Close(); };
        buttons.Children.Add(yes);
        stack.Children.Add(buttons);

        window.Content = stack;
        window.ShowDialog();
        return result;
    }

    /// <summary>
    /// The brush argument is a resource key and top is the only margin, so spacing between lines
    /// comes from each line's top value.
    /// </summary>
    internal static TextBlock Line(string text, string brush, double size, double top, bool bold = false) =>
        new()
        {
            Text = text, FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            Foreground = (Brush)Application.Current.Resources[brush], HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, top, 0, 0)
        };
}
