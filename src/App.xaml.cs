using Microsoft.UI.Xaml;
using Serilog;

namespace SelriLio;

/// <summary>
/// The application: sets up logging and shows the main window.
/// </summary>
public sealed partial class App : Application
{
    private readonly string[] _args;

    public App(string[] args)
    {
        _args = args;
        InitializeComponent();
    }

    public Window? MainWindow { get; private set; }

    protected override void OnLaunched(LaunchActivatedEventArgs e)
    {
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelriLio", "logs", "selrilio-.log"),
                rollingInterval: RollingInterval.Day, retainedFileCountLimit: 7)
            .CreateLogger();
        Log.Information("SelriLio starting");

        MainWindow = new MainWindow();
        MainWindow.Activate();
    }

    /// <summary>Records a start that failed before logging was set up.</summary>
    internal static void WriteStartupFailure(string message) => Log.Fatal(message);
}
