/*
 * Page of the second tab; everything it shows comes from markup.
 */
namespace FiyatPano.Views
{
    public partial class CalculatorPage : ContentPage
    {
        public CalculatorPage()
        {
            InitializeComponent();
        }
    }
}
