/*
 * Code-behind for a window where the user adds or removes TRX units on the UDPAdapter set as its
 * DataContext.
 */
using System.Windows.Controls;

using System.Net;
using System.Windows;

namespace DRARIZO.UI
{
    /// <summary>
    /// Interaktionslogik für SelectTRXWnd.xaml
    /// </summary>
    public partial class SelectTRXWnd : Window
    {
        public SelectTRXWnd()
        {
            InitializeComponent();
        }

        private void ButtonAddTRX_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            IPAddress newIP;
            // Text that does not parse as an IP address is ignored without any message.
            if (!IPAddress.TryParse(tbNewAddress.Text, out newIP))
                return;

            UDPAdapter adapter = (UDPAdapter)DataContext;
            adapter.AddTRX(newIP);

        }

        private void ButtonRemoveTRX_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the TRXStack of its list row; anything else reaches
            // RemoveTRX as null.
            Button button = (Button)sender;
            UDPAdapter adapter = (UDPAdapter)DataContext;

            adapter.RemoveTRX(button.DataContext as TRXStack);
        }
    }
}
