// Stand-in for the maker's shared licence window, which is not part of this repository and can't
// be had. It shows a placeholder text in place of the maker's licence; it is not the licence.
using System.Windows;
using System.Windows.Controls;

namespace LORVARELStudios.Shared;

public static class LorvarelEulaWindow
{
    /// <summary>Shows the licence text read-only, in a modal window owned by <paramref name="owner"/>.</summary>
    public static void ShowReadOnly(Window owner, string productName)
    {
        var window = new Window
        {
            Title = productName + " License Agreement",
            Width = 520,
            Height = 420,
            Owner = owner,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var close = new Button { Content = "CLOSE", Width = 120, Margin = new Thickness(0, 10, 0, 0), IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(close, Dock.Bottom);
        window.Content = new DockPanel
        {
            Margin = new Thickness(16),
            Children =
            {
                close,
                new TextBox
                {
                    Text = "This window stands in for the licence agreement of " + productName + ". The maker's licence text is not part of this build.",
                    IsReadOnly = true,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                },
            },
        };
        window.ShowDialog();
    }
}
