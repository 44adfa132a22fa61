/*
 * Root shell that App places in its only window; built from markup.
 */
namespace FiyatPano
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();
        }
    }
}
