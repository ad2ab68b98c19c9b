using System.Windows;

namespace TripperSnipper;

/// <summary>The start: App.xaml opens MainWindow and holds the styles every window uses.</summary>
public partial class App : Application
{
    /// <summary>The version set once in the csproj, for example "1.0.0".</summary>
    public static string VersionText => typeof(App).Assembly.GetName().Version?.ToString(3) ?? "";
}
