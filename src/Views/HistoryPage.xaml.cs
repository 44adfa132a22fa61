/*
 * Page of the third tab; everything it shows comes from markup.
 */
namespace FiyatPano.Views
{
    public partial class HistoryPage : ContentPage
    {
        public HistoryPage()
        {
            InitializeComponent();
        }
    }
}
