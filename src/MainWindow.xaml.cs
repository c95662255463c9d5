using Microsoft.UI.Xaml;

namespace SelriLio;

/// <summary>
/// The main window. Its content is the root Frame, which the pages navigate (Settings resets onboarding
/// through it, and the theme is applied to it).
/// </summary>
public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
