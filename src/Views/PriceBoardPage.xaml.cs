/*
 * MAUI content page whose controls are declared in its XAML markup.
 */
using Microsoft.Maui.Controls;

namespace FiyatPano.Views
{
    public partial class PriceBoardPage : ContentPage
    {
        public PriceBoardPage()
        {
            // Builds the XAML-declared controls; they exist only after this call.
            InitializeComponent();
        }
    }
}
