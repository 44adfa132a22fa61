/*
 * Creates the application, applies the theme saved under is_dark_mode before any window exists
 * (light when nothing is saved), and opens one window holding AppShell.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace FiyatPano
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();

            // Kayıtlı tema uygulama açılırken uygulanır
            UserAppTheme = Preferences.Default.Get("is_dark_mode", false) ? AppTheme.Dark : AppTheme.Light;
        }

        protected override Window CreateWindow(IActivationState activationState)
        {
            return new Window(new AppShell());
        }
    }
}
