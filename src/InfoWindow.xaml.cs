/*
 * Shows the info window and hands each activated mail or web link to Process.Start, using the
 * link's absolute URI; nothing happens when the window closes.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace Mapper
{
    public partial class InfoWindow : Window
    {
        public InfoWindow()
        {
            InitializeComponent();
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
        }

        private void Mailto_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
        }
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
        }
    }
}
