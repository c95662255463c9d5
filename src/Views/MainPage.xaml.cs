using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using SelriLio.Data;
using SelriLio.Services;
using SelriLio.State;

namespace SelriLio.Views;

/// <summary>
/// The shell shown once onboarding is done: a navigation pane over a content frame. Every page the frame
/// shows, including the licence activation page the Dashboard navigates to, gets its services here.
/// </summary>
public sealed partial class MainPage : Page
{
    private static readonly Dictionary<string, Type> Pages = new()
    {
        ["Dashboard"] = typeof(DashboardPage),
        ["History"] = typeof(HistoryPage),
        ["Dictionary"] = typeof(DictionaryPage),
        ["Models"] = typeof(ModelsPage),
        ["Metrics"] = typeof(MetricsPage),
        ["Settings"] = typeof(SettingsPage),
        ["License"] = typeof(LicensePage),
        ["About"] = typeof(AboutPage),
    };

    private AppState? _appState;
    private DataStore? _dataStore;
    private SettingsService? _settings;
    private object? _shownPage;

    public MainPage()
    {
        InitializeComponent();
    }

    public void Initialize(AppState appState, DataStore dataStore, SettingsService settings)
    {
        _appState = appState;
        _dataStore = dataStore;
        _settings = settings;
        NavView.SelectedItem = NavView.MenuItems[0];
        Show("Dashboard");
    }

    public void NavigateToHistory()
    {
        NavView.SelectedItem = NavView.MenuItems[1];
        Show("History");
    }

    /// <summary>Stops the timers and subscriptions of the page on show, so a replaced MainPage stops working.</summary>
    public void Teardown() => TeardownPage(_shownPage);

    private void OnNavigationItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
    {
        if (args.InvokedItemContainer?.Tag is string tag)
            Show(tag);
    }

    private void Show(string tag)
    {
        // Invoking the item of the page on show again does nothing, except from the licence activation
        // page, which has no item of its own.
        var page = Pages[tag];
        if (ContentFrame.Content?.GetType() != page)
            ContentFrame.Navigate(page);
    }

    /// <summary>
    /// Every navigation passes here, the Dashboard's own to the licence activation page too, so the page
    /// left behind is torn down here.
    /// </summary>
    private void OnContentNavigated(object sender, NavigationEventArgs e)
    {
        TeardownPage(_shownPage);
        _shownPage = e.Content;
        if (_appState is null || _dataStore is null || _settings is null)
            return;
        switch (e.Content)
        {
            case DashboardPage dashboard:
                dashboard.Initialize(_appState, _dataStore, _settings);
                break;
            case HistoryPage history:
                history.Initialize(_dataStore);
                break;
            case DictionaryPage dictionary:
                dictionary.Initialize(_dataStore, _settings, _appState.TranscriptionService);
                break;
            case ModelsPage models:
                models.Initialize(_appState.ModelManager);
                break;
            case MetricsPage metrics:
                metrics.Initialize(_appState, _dataStore);
                break;
            case SettingsPage settings:
                settings.Initialize(_appState, _settings, _dataStore);
                break;
            case LicensePage license:
                license.Refresh();
                break;
            case LicenseActivationPage activation:
                activation.Initialize(_appState, _settings);
                // Once a licence or trial is in force, the Dashboard shows again with the banner updated.
                activation.LicenseValidated += () => ContentFrame.Navigate(typeof(DashboardPage));
                break;
        }
    }

    private static void TeardownPage(object? page)
    {
        if (page is DashboardPage dashboard)
            dashboard.Teardown();
        else if (page is MetricsPage metrics)
            metrics.Teardown();
    }
}
