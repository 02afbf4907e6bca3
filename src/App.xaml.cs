/*
 * Handles unhandled exceptions on the UI dispatcher by showing the message and stack trace in a
 * box and keeping the application alive. At startup, the /register argument opens the registration
 * address through the shell and shuts down instead of starting normally. A private helper sends a
 * fixed 112-byte request over a serial port, waits, reads whatever reply is buffered and branches
 * on the message ID at offset 7.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;

namespace DRARIZO.UI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        #region Constructors (1)

        public App()
        {
            // Subscribing in the constructor means exceptions raised on the UI thread from startup
            // onward reach the handler.
            DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);
        }

        #endregion Constructors

        #region Methods (4)

        // Event Handlers (1) 

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(e.Exception.Message + "\n" + e.Exception.StackTrace, "Unhandled Exception", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking the exception handled stops the application from terminating after the
            // message box is closed.
            e.Handled = true;
        }


        // Protected Methods (1) 

        protected override void OnStartup(StartupEventArgs e)
        {
            // Args holds only the command-line arguments, and Contains needs an exact,
            // case-sensitive match, so "/Register" takes the normal path.
            if (e.Args.Contains("/register"))
            {
                RegisterUser();
                // base.OnStartup is not called on this path, so Startup event handlers never run.
                Shutdown();
            }
            else base.OnStartup(e);
        }

        // Public Methods (1) 

        public static void RegisterUser()
        {
            Process.Start("http://register.example/signup");
        }

        private static void GetversionOfPortable(SerialPort port, MessageID msgID, byte slotID)
        {
            byte majorVersion = 0;
            byte minorVersion = 0;
            int payloadLength = 1;

            byte[] getTypeMsg = new byte[112];
            getTypeMsg[0] = 141;
            getTypeMsg[1] = 5;
            getTypeMsg[2] = 0;
            // The payload length is stored low byte first across bytes 3 and 4; a length of 1
            // gives 1 then 0.
            getTypeMsg[3] = (byte)payloadLength;
            getTypeMsg[4] = (byte)(payloadLength >> 8);
            // The major version goes in the high nibble and the slot in the low nibble; major 0
            // with slot 5 gives 0x05, and values above 15 lose their upper bits.
            getTypeMsg[5] = (byte)((majorVersion & 0x0F) << 4 | (slotID & 0x0F));
            getTypeMsg[6] = minorVersion;
            getTypeMsg[7] = (byte)msgID;

            port.Write(getTypeMsg,0, getTypeMsg.Length);
            // The fixed 100 ms pause gives the device time to reply, because the read that follows
            // takes only bytes already buffered.
            Thread.Sleep(100);

            byte[] read = new byte[1024];
            int readLen = port.Read(read, 0, Math.Min(port.BytesToRead, read.Length));
            

            switch ((MessageID)read[7] )
            {
                case MessageID.TypeofDeviceIndication:
                    byte deviceType = read[8];
                    if (deviceType == 4)
                    {
                    }
                    else if (deviceType == 8)
                    {
                    }
                    break;
                case MessageID.VersionIndication:
                    if (slotID == 0)
                    {
                        // Bytes 8 and 9 are combined low byte first: read[9]=1 and read[8]=2 give
                        // 258, while slot 5 formats the same bytes as "1.2".
                        int versionWC = read[9] << 8 | read[8];
                    }
                    else if (slotID == 5)
                    {
                        string finVersion = String.Format("{0}.{1}", read[9], read[8]); 
                    }
                    break;
            }

        }

        #endregion Methods
    }
}
