/*
 * Holds the dark-mode and notification switches, saving each change to Preferences and applying it
 * at once. The theme goes through Application.Current.UserAppTheme and notifications through the
 * push subscription opt-in or opt-out. The constructor loads saved values straight into the
 * backing fields, so loading neither rewrites Preferences nor touches the subscription. It then
 * applies the saved theme and builds two commands that open mail and web addresses.
 */
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;

namespace FiyatPano.ViewModels
{
    public class SettingsViewModel : BaseViewModel
    {
        private bool _isDarkMode;
        public bool IsDarkMode
        {
            get => _isDarkMode;
            set
            {
                // The equality check skips saving and reapplying when a binding writes back the
                // value already held.
                if (_isDarkMode != value)
                {
                    _isDarkMode = value;
                    OnPropertyChanged(nameof(IsDarkMode));
                    // Tema işlemi
                    Preferences.Default.Set("is_dark_mode", value);
                    // When no application is current, the choice is still saved and is applied the
                    // next time this view model is built.
                    if (Application.Current != null)
                    {
                            Application.Current.UserAppTheme = (value) ? Microsoft.Maui.ApplicationModel.AppTheme.Dark : Microsoft.Maui.ApplicationModel.AppTheme.Light;
                    }
                }
            }
        }

        private bool _notificationsEnabled;
        public bool NotificationsEnabled
        {
            get => _notificationsEnabled;
            set
            {
                if (_notificationsEnabled != value)
                {
                    _notificationsEnabled = value;
                    OnPropertyChanged(nameof(NotificationsEnabled));
                    Preferences.Default.Set("notifications_enabled", value);
                    
                    // True opts in and false opts out, so the push subscription follows the stored
                    // switch.
                    if (value)
                        OneSignalSDK.DotNet.OneSignal.User.PushSubscription.OptIn();
                    else
                        OneSignalSDK.DotNet.OneSignal.User.PushSubscription.OptOut();
                }
            }
        }

        public ICommand OpenEmailCommand { get; }
        public ICommand OpenWebCommand { get; }

        public SettingsViewModel()
        {
            _isDarkMode = Preferences.Default.Get("is_dark_mode", false);
            // With nothing saved, notifications default to on and dark mode to off.
            _notificationsEnabled = Preferences.Default.Get("notifications_enabled", true);
            
            // Ayarlar açıldığında o anki gerçek temayı arayüze yansıt
                Microsoft.Maui.Controls.Application.Current.UserAppTheme = _isDarkMode ? Microsoft.Maui.ApplicationModel.AppTheme.Dark : Microsoft.Maui.ApplicationModel.AppTheme.Light;
            // Each command hands a fixed address to the system launcher and awaits the call.
            OpenEmailCommand = new Command(async () => 
            {
                await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync("mailto:info@jewellers-association.example");
            });

            OpenWebCommand = new Command(async () => 
            {
                await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync("https://www.jewellers-association.example");
            });
        }
    }
}
