/*
 * Builds the page from its markup, then binds a new view model to it.
 */
using FiyatPano.ViewModels;

namespace FiyatPano.Views;

public partial class SettingsPage : ContentPage
{
    public SettingsPage()
    {
        InitializeComponent();
        BindingContext = new SettingsViewModel();
    }
}
