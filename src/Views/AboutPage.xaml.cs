using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Interop;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls.AnimatedVisuals;
using System;
using System.Reflection;
using SelriLio;
using SelriLio.Views;

namespace SelriLio.Views
{
    public partial class AboutPage : global::Microsoft.UI.Xaml.Controls.Page
    {
        public AboutPage()
        {
            this.InitializeComponent();
            // Loaded can fire again whenever the page re-enters the visual tree, so the texts are
            // refreshed each time.
            this.Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // The null-conditional yields null when the assembly carries no informational version
            // attribute.
            var infoVersion = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // Without that attribute, VersionText keeps whatever text the XAML gave it.
            if (infoVersion != null)
            {
                // Informational version may carry "+metadata" after the semantic version (e.g.
                // "1.4.2+abc123" shows as "v1.4.2"); Split always returns at least one element, so
                // parts[0] exists even with no '+'.
                var parts = infoVersion.Split('+');
                VersionText.Text = $"v{parts[0]}";
            }

            // License
            LicenseText.Text = Services.LicenseManager.Shared.IsActivated ? "Licensed. Thank you for your purchase." : "Free trial";

            // System info
            PlatformText.Text = $"Windows {Environment.OSVersion.Version} ({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})";
            RuntimeText.Text = $".NET {Environment.Version}";

            // Paths
            DataFolderText.Text = State.AppState.AppDataPath;
            // Both paths are displayed exactly as AppState stores them, with no formatting.
            LogFolderText.Text = State.AppState.LogsPath;

            // Copyright
            CopyrightText.Text = $"© {DateTime.Now.Year} SelriLio. All rights reserved.";
        }

        private void OnCardPointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
        }

        private void OnCardPointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
        }
    }
}
