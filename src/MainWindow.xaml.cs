/*
 * Builds a UDPAdapter from the saved throttle interval and the dispatcher's BeginInvoke, adds each
 * TRX address saved in settings, and makes the adapter the window's data context. A one-second
 * timer calls CheckConnection and then QueryMeteringValue on every stack. On closing, the timer
 * stops and the current stack addresses are saved back as one semicolon-separated string. The menu
 * handlers open modal dialogs owned by this window.
 */
using System;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Threading;

namespace DRARIZO.UI
{
    public partial class MainWindow : Window
    {
        readonly UDPAdapter Adapter;
        readonly DispatcherTimer TimerCheckConnection = new DispatcherTimer();

        public MainWindow()
        {
            InitializeComponent();

            // BeginInvoke queues each received message for the UI thread, so the receive thread
            // reads on at once.
            Adapter = new UDPAdapter(Settings.Default.ThrottleIntervall, Dispatcher.BeginInvoke);
            // A null setting counts as empty. Parts that are not valid addresses are skipped,
            // including the single empty part that an empty setting splits into.
            foreach (var text in (Settings.Default.TRX ?? "").Split(';'))
            {
                IPAddress address;
                if (IPAddress.TryParse(text, out address)) Adapter.AddTRX(address);
            }
            DataContext = Adapter;

            Closing += (sender, e) =>
                {
                    TimerCheckConnection.IsEnabled = false;
                    Settings.Default.TRX = string.Join(";", Adapter.TRXStacks.Select((s) => s.Address.ToString()));
                    Settings.Default.Save();
                };
            TimerCheckConnection.Interval = TimeSpan.FromSeconds(1);
            TimerCheckConnection.Tick += (sender, e) =>
                {
                    // ToList iterates a copy, so adding or removing stacks during these calls
                    // cannot break the enumeration.
                    foreach (var stack in Adapter.TRXStacks.ToList())
                    {
                        stack.CheckConnection();
                        stack.QueryMeteringValue();
                    }
                };
            TimerCheckConnection.IsEnabled = true;
        }

        void OnSelectTRX(object sender, RoutedEventArgs e)
        {
            new SelectTRXWnd { DataContext = Adapter, Owner = this }.ShowDialog();
        }

        void OnPortableFirmwareUpdate(object sender, RoutedEventArgs e)
        {
            new FirmwareUpdate { Owner = this }.ShowDialog();
        }

        void OnFirmwareUpdate(object sender, RoutedEventArgs e)
        {
            // The button's DataContext must be a TRXStack, or the cast throws.
            var stack = (TRXStack)((FrameworkElement)sender).DataContext;
            new FirmwareUpdate(stack) { Owner = this }.ShowDialog();
        }
    }
}
