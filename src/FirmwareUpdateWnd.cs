/*
 * Loads a zipped firmware package and writes its images to a connected TRX stack and to portable
 * devices found on serial ports. The nested PortableStack class talks to each port with framed
 * request/response messages. It uses them to learn a device's type and its DSP and WLAN versions,
 * and also to send firmware fragments and the flash command. A one-second timer rescans the ports,
 * and LoadFW parses fw.txt from the chosen zip into seven Firmware properties; both paths
 * recompute which portables may take which image. DownloadFW runs the whole update on the UI
 * thread, pumping the dispatcher through DoEvents so progress stays visible, with the timer
 * stopped and the window disabled until it ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Windows;
using System.Threading;
using System.ComponentModel;
using Ionic.Zip;
using System.Diagnostics;
using System.Windows.Threading;
using System.Data;

namespace DRARIZO.UI
{
    public partial class FirmwareUpdate : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so the last successfully loaded package path survives closing the window and is
        /// shown again in the next instance of it in the same process.
        /// </summary>
        static string lastFW = "";
        /// <summary>
        /// Drives the periodic rescan of serial ports; DownloadFW turns it off so a scan cannot
        /// replace Portables or open a port while a transfer uses it.
        /// </summary>
        DispatcherTimer TimerRefreshPortables = new DispatcherTimer();

        /// <summary>
        /// One portable device on one serial port. Its type and versions are read once in the
        /// constructor, and its CanUpdate flags are recomputed whenever the loaded firmware or the
        /// device list changes.
        /// </summary>
        public class PortableStack : INotifyPropertyChanged
        {
            public SlotType Type { get; private set; }
            public Version DSPVersion { get; private set; }
            public Version WLANVersion { get; private set; }
			
			/// <summary>
			/// True when the WLAN major version is 16 or more; the window keeps only the portables
			/// whose value matches its own XVersion field.
			/// </summary>
			public bool XVersion {
				get {
					return WLANVersion.Major >= 16;
				}
			}
            public bool CanUpdateWLAN { get; private set; }
            public bool CanUpdateDSP { get; private set; }

            /// <summary>
            /// Decides per image whether this device may take it: the majors must match, or the
            /// device major must be below 11 and the package major must be 12 or 13 (DSP) or 12
            /// (WLAN). Null firmware, as before any package is loaded, gives false; any exception
            /// while comparing, such as a null Version, clears both flags. The change events let
            /// bound controls refresh.
            /// </summary>
            public void UpdateCanupdate(Firmware fwDSP, Firmware fwWLAN)
            {
                try
                {
					CanUpdateDSP = fwDSP != null && (DSPVersion.Major == fwDSP.Version.Major || (DSPVersion.Major < 11 && (fwDSP.Version.Major == 12 || fwDSP.Version.Major == 13)));
                    CanUpdateWLAN = fwWLAN != null && (WLANVersion.Major == fwWLAN.Version.Major || WLANVersion.Major < 11 && fwWLAN.Version.Major == 12);
                }
                catch
                {
                    CanUpdateDSP = false;
                    CanUpdateWLAN = false;
                }
                OnPropertyChanged("CanUpdateDSP");
                OnPropertyChanged("CanUpdateWLAN");
            }

            void OnPropertyChanged(string propName)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Display label built from the type, an "X" prefix for WLAN major 16 and up, and the
            /// port name, for example "XTX (COM3)".
            /// </summary>
            public string Name
            {
                get
                {
					var name = Type.ToString();
					if (WLANVersion.Major >= 16)
						name = "X" + name;
                    return string.Format("{0} ({1})", name, Port.PortName);
                }
            }

            /// <summary>
            /// Opens the port at 115200 baud 8N1 and queries type, DSP version and WLAN version in
            /// that order; any failed query throws out of the constructor, which Scan uses to skip
            /// the port. The port is closed in every case, so later users must open it again.
            /// </summary>
            public PortableStack(string comPort)
            {
                try
                {
                    Port = new SerialPort(comPort);
                    Port.BaudRate = 115200;
                    Port.DataBits = 8;
                    Port.StopBits = StopBits.One;
                    Port.Parity = Parity.None;
                    Port.Open();

                    Type = GetDeviceType(Port);
                    DSPVersion = GetDSPVersion(Port);
                    WLANVersion = GetWLANVersion(Port);
                }
                finally
                {
                    if (Port != null)
                        Port.Close();
                }
            }

            /// <summary>
            /// Kept after construction so DownloadFW can reopen the same port for the transfer.
            /// </summary>
            public SerialPort Port { get; private set; }

            public bool IsTX { get { return Type == SlotType.TX; } }

            /// <summary>
            /// Asks slot 5 for its device type and expects a 9-byte reply whose message ID is at
            /// index 7 and whose type code is at index 8. Only codes 0x04 (TX) and 0x08 (RX) are
            /// accepted; anything else, including a short reply left as zeros, throws
            /// DataException.
            /// </summary>
            public static SlotType GetDeviceType(SerialPort port)
            {
                byte[] frame = CreateFrameBuffer(MessageID.GetTypeofDevice, 0x05);
                byte[] buff = SendAndReceive(port, frame, 9, 500);
                if (buff[7] != (byte)MessageID.TypeofDeviceIndication)
                    throw new DataException();
                switch (buff[8])
                {
                    case 0x04:
                        return SlotType.TX;
                    case 0x08:
                        return SlotType.RX;
                    default:
                        throw new DataException();
                }
            }
            /// <summary>
            /// Queries slot 5 and builds the version from the reply's two bytes, with index 9 as
            /// major and index 8 as minor.
            /// </summary>
            public static Version GetDSPVersion(SerialPort port)
            {
                byte[] frame = CreateFrameBuffer(MessageID.GetVersion, 0x05);
                byte[] buff = SendAndReceive(port, frame, 10, 500);
                if (buff[7] != (byte)MessageID.VersionIndication)
                    throw new DataException();
                return new Version(buff[9], buff[8]);
            }
            /// <summary>
            /// Queries slot 0 and reads a little-endian 16-bit number from indexes 8 and 9, split
            /// into major = v / 100 and minor = v % 100. For example, bytes 0x4C, 0x06 give 0x064C
            /// = 1612, which becomes version 16.12.
            /// </summary>
            public static Version GetWLANVersion(SerialPort port)
            {
                byte[] frame = CreateFrameBuffer(MessageID.GetVersion, 0);
                byte[] buff = SendAndReceive(port, frame, 10, 500);
                if (buff[7] != (byte)MessageID.VersionIndication)
                    throw new DataException();
                var v = buff[9] << 8 | buff[8];
                return new Version(v / 100, v % 100);
            }
            /// <summary>
            /// Sends one fragment buffer built by DownloadFWToPortable to slot 0 (WLAN) or slot 5
            /// (DSP) and waits up to 5 s for the acknowledgement. It returns true only if the reply
            /// has the right message ID and echoes the fragment number from the first two bytes of
            /// the data.
            /// </summary>
            public static bool DownloadFWChunck(SerialPort port, byte[] data, byte destination)
            {
                if (destination != 0 && destination != 5)
                    throw new ArgumentException("destination");
                Int16 fragmentNumber = BitConverter.ToInt16(data, 0);

                byte[] frame = CreateFrameBuffer(MessageID.DownloadFirmware, destination, data);
                byte[] buff = SendAndReceive(port, frame, 10, 5000);
                if (buff[7] != (byte)MessageID.DownloadFirmwareResponse)
                    return false;
                else
                {
                    int ackFragmentNumber = buff[9] << 8 | buff[8];
                    // The last fragment is numbered -1, which the device echoes as the unsigned
                    // value 65535. Mapping it back to -1 lets it compare equal to the signed
                    // fragment number.
                    if (ackFragmentNumber == 65535)
                        ackFragmentNumber = -1;
                    return fragmentNumber == ackFragmentNumber;
                }
            }
            /// <summary>
            /// Tells the DSP on slot 5 to write the downloaded image to flash and waits up to 15 s
            /// for the completion message; any other reply throws.
            /// </summary>
            public static void FlashDSPFW(SerialPort port)
            {
                byte[] frame = CreateFrameBuffer(MessageID.DSPFirmwareWritetoFlash, 0x05);
                byte[] buff = SendAndReceive(port, frame, 8, 15000);
                if (buff[7] != (byte)MessageID.DSPFirmwareWriteComplete)
                    throw new InvalidOperationException();
            }

            /// <summary>
            /// Clears both buffers so stale bytes cannot be read as the reply, writes the frame,
            /// then polls every 10 ms for up to timeout / 10 rounds (500 ms gives 50 polls). It
            /// reads at most bytesToRead bytes, and positions not filled stay zero, so callers' ID
            /// checks fail on short replies.
            /// </summary>
            static byte[] SendAndReceive(SerialPort port, byte[] frameBuff, int bytesToRead, int timeout = 100)
            {
                port.DiscardInBuffer();
                port.DiscardOutBuffer();
                port.Write(frameBuff, 0, frameBuff.Length);
                for (int i = 0; i < timeout / 10; i++)
                {
                    if (port.BytesToRead >= bytesToRead)
                        break;
                    Thread.Sleep(10);
                }
                byte[] buff = new byte[bytesToRead];
                port.Read(buff, 0, Math.Min(port.BytesToRead, bytesToRead));
                return buff;
            }

            /// <summary>
            /// Builds the request frame in a fixed 112-byte buffer. Byte 0 is the 0x8d marker,
            /// bytes 1-2 hold message length + 4 and bytes 3-4 the message length, both as 16-bit
            /// values in machine byte order. Byte 5 holds the flags in the high nibble and the slot
            /// in the low nibble, byte 6 the sub ID, byte 7 the message ID, and the payload starts
            /// at byte 8.
            /// </summary>
            static byte[] CreateFrameBuffer(MessageID msg, byte slot, byte[] payload = null)
            {
                byte flags = 0;
                byte subId = 0;
                // The message length counts the ID byte plus the payload. With no payload this
                // gives 1 and a total of 5; a full 104-byte fragment gives 105 and 109, and it
                // fits because 8 + 104 = 112.
                int message_length = payload == null ? 1 : payload.Length + 1;
                int numbytes = message_length + 4;

                byte[] buff = new byte[112];
                buff[0] = 0x8d;
                BitConverter.GetBytes((Int16)numbytes).CopyTo(buff, 1);
                BitConverter.GetBytes((Int16)message_length).CopyTo(buff, 3);
                buff[5] = (byte)((flags & 0x0f) << 4 | slot & 0x0f);
                buff[6] = subId;
                buff[7] = (byte)msg;
                if (payload != null)
                    Array.Copy(payload, 0, buff, 8, payload.Length);
                return buff;
            }


            /// <summary>
            /// Probes every serial port name; ports that fail to open or do not answer as a
            /// portable are silently left out.
            /// </summary>
            public static List<PortableStack> Scan()
            {
                List<PortableStack> devices = new List<PortableStack>();
                foreach (string port in SerialPort.GetPortNames())
                {
                    try
                    {
                        PortableStack p = new PortableStack(port);
                        devices.Add(p);
                    }
                    catch
                    {
                    }
                }

                return devices;
            }
        }

        /// <summary>
        /// Shows the previous package path without loading it, so all Firmware properties stay null
        /// until a file is chosen. The field is disabled so the path can only change through the
        /// file dialog. An initial scan runs before the timer starts.
        /// </summary>
        public FirmwareUpdate()
        {
            InitializeComponent();
            this.tbFirmware.IsEnabled = false;
            this.tbFirmware.Text = lastFW;
            OnRefreshPortables(this, null);
            DataContext = this;

            this.Closing += (sender, e) =>
                {
                    // Closing is refused while the window is disabled, which DownloadFW does for
                    // the whole update.
                    e.Cancel = !IsEnabled;
                    TimerRefreshPortables.IsEnabled = false;
                };
            TimerRefreshPortables.Interval = TimeSpan.FromSeconds(1);
            TimerRefreshPortables.Tick += (e, p) => { OnRefreshPortables(this, null); };
            TimerRefreshPortables.IsEnabled = true;
        }
        /// <summary>
        /// Portables are shown only when their XVersion matches this flag; the stack constructor
        /// sets it to false, which timer refreshes then use.
        /// </summary>
        public bool XVersion = true;
        /// <summary>
        /// Used when updating a given TRX stack: the stack becomes the target of the TRX part of
        /// DownloadFW and the main menu is hidden.
        /// </summary>
        public FirmwareUpdate(TRXStack stack)
            : this()
        {
            Stack = stack;
            this.MainMenu.Visibility = System.Windows.Visibility.Collapsed;
            XVersion = false;
        }

        #region Properties

        /// <summary>
        /// Null when the window was opened without a stack, which makes DownloadFW skip the TRX
        /// part.
        /// </summary>
        public TRXStack Stack { get; private set; }
        /// <summary>
        /// Replaced as a whole on every refresh, never changed in place, followed by a change event
        /// for bindings.
        /// </summary>
        public List<PortableStack> Portables { get; private set; }

        #endregion

        #region Firmware
        /// <summary>
        /// Only a confirmed dialog changes the path and triggers loading; a cancelled one leaves
        /// the current package as it was.
        /// </summary>
        void SelectFirmwareFile(object sender, RoutedEventArgs ea)
        {
            Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();
            ofd.Filter = "*.zip|*.zip";
            bool? dlgRet = ofd.ShowDialog();
            if (dlgRet != null && dlgRet.Value)
            {
                tbFirmware.Text = ofd.FileName;
                LoadFW();
            }
        }

        /// <summary>
        /// Reads fw.txt from the zip, one "NAME; version; file" entry per line, plus a "PACKAGE;
        /// name" line. Each listed image is loaded from the archive. Any failure, such as a missing
        /// fw.txt, a bad number or a line without a file field, ends in the catch, which disables
        /// the download button and shows the message.
        /// </summary>
        void LoadFW()
        {
            try
            {
                Func<string, byte[]> getFirmwareData;

                using (ZipFile zip = new ZipFile(tbFirmware.Text))
                {
                    // Looks entries up by case-insensitive name and returns null when absent. It
                    // reads from the open archive, so it is only called inside this using block.
                    getFirmwareData = (fileName) =>
                        {
                            var entry = zip.Entries.FirstOrDefault((e) => e.FileName.ToLower() == fileName.ToLower());
                            if (entry == null)
                                return null;
                            MemoryStream output = new MemoryStream();
                            entry.Extract(output);
                            // The stream's internal buffer can be larger than what was written, so
                            // only Position bytes are copied out.
                            byte[] data = new byte[output.Position];
                            Array.Copy(output.GetBuffer(), data, data.Length);
                            return data;
                        };

                    string fws = Encoding.ASCII.GetString(getFirmwareData("fw.txt"));
                    // All seven images start as version 0.0 with no data, so images missing from
                    // fw.txt have null Data and are skipped by DownloadFW.
                    Version emptyVersion = new Version(0, 0);
                    TRX_DSP = new Firmware() { Version = emptyVersion };
                    TRX_SCU = new Firmware() { Version = emptyVersion };
                    TRX_WLAN = new Firmware() { Version = emptyVersion };
                    TX_PORTABLE_DSP = new Firmware() { Version = emptyVersion };
                    RX_PORTABLE_DSP = new Firmware() { Version = emptyVersion };
                    TX_PORTABLE_WLAN = new Firmware() { Version = emptyVersion };
                    RX_PORTABLE_WLAN = new Firmware() { Version = emptyVersion };
                    foreach (var fw in fws.Split('\n'))
                    {
                        if (string.IsNullOrWhiteSpace(fw)) continue;
                        string[] spl = fw.Split(';').Select((p) => p.Trim()).ToArray();
                        if (spl.Length < 2)
                            continue;
                        if (spl[0] == "PACKAGE")
                        {
                            Package = spl[1];
                            OnPropertyChanged("Package");
                        }
                        else
                        {
                            // Versions are given either as "major.minor" or as one number split
                            // like the WLAN reply, so "12.5" and "1205" both give 12.5.
                            string sv = spl[1];
                            Version v;
                            if (sv.Contains('.'))
                            {
                                string[] s = sv.Split('.');
                                int maj = int.Parse(s[0]);
                                int min = int.Parse(s[1]);
                                v = new Version(maj, min);
                            }
                            else 
                            {
                                v = new Version(int.Parse(sv) / 100, int.Parse(sv) % 100);
                            }
                            // Names not listed here are parsed and then ignored.
                            switch (spl[0])
                            {
                                case "TRX_DSP":
                                    TRX_DSP = new Firmware() { Version = v, Data = getFirmwareData(spl[2]) };
                                    break;
                                case "TRX_WLAN":
                                    TRX_WLAN = new Firmware() { Version = v, Data = getFirmwareData(spl[2]) };
                                    break;
                                case "TRX_SCU":
                                    TRX_SCU = new Firmware() { Version = v, Data = getFirmwareData(spl[2]) };
                                    break;
                                case "TX_PORTABLE_DSP":
                                    TX_PORTABLE_DSP = new Firmware() { Version = v, Data = getFirmwareData(spl[2]) };
                                    break;
                                case "TX_PORTABLE_WLAN":
                                    TX_PORTABLE_WLAN = new Firmware() { Version = v, Data = getFirmwareData(spl[2]) };
                                    break;
                                case "RX_PORTABLE_DSP":
                                    RX_PORTABLE_DSP = new Firmware() { Version = v, Data = getFirmwareData(spl[2]) };
                                    break;
                                case "RX_PORTABLE_WLAN":
                                    RX_PORTABLE_WLAN = new Firmware() { Version = v, Data = getFirmwareData(spl[2]) };
                                    break;
                            }
                        }
                    }
                    OnPropertyChanged("TRX_DSP");
                    OnPropertyChanged("TRX_WLAN");
                    OnPropertyChanged("TRX_SCU");
                    OnPropertyChanged("TX_PORTABLE_DSP");
                    OnPropertyChanged("TX_PORTABLE_WLAN");
                    OnPropertyChanged("RX_PORTABLE_DSP");
                    OnPropertyChanged("RX_PORTABLE_WLAN");
                    btnStartDownload.IsEnabled = true;
                    // Stored only after a successful parse, so a broken package does not become
                    // the remembered path.
                    lastFW = tbFirmware.Text;

                    // Recomputes eligibility of the portables already listed against the new
                    // images, choosing the RX or TX images by device type.
                    foreach (var p in Portables)
                        p.UpdateCanupdate((p.Type == SlotType.RX ? RX_PORTABLE_DSP : TX_PORTABLE_DSP), (p.Type == SlotType.RX ? RX_PORTABLE_WLAN : TX_PORTABLE_WLAN));
                }
            }
            catch(Exception ex)
            {
                btnStartDownload.IsEnabled = false;
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        public string Package { get; private set; }

        public class Firmware
        {
            public Version Version { get; set; }
            public byte[] Data { get; set; }
        }

        public Firmware TRX_DSP { get; private set; }
        public Firmware TRX_WLAN { get; private set; }
        public Firmware TRX_SCU { get; private set; }
        public Firmware RX_PORTABLE_DSP { get; private set; }
        public Firmware RX_PORTABLE_WLAN { get; private set; }
        public Firmware TX_PORTABLE_DSP { get; private set; }
        public Firmware TX_PORTABLE_WLAN { get; private set; }

        /// <summary>
        /// Synchronously runs an empty delegate at Background priority. The dispatcher first
        /// processes higher-priority queued work such as rendering and input, which lets progress
        /// updates show while this code blocks the UI thread.
        /// </summary>
        protected void DoEvents()
        {
            if (Application.Current != null)
                Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
                                                      new ThreadStart(delegate { }));
        }

        /// <summary>
        /// Runs the whole update on the UI thread: the TRX stack first, then each portable. The
        /// first exception stops all remaining steps and is shown in a message box. The finally
        /// always restores the UI and restarts the timer.
        /// </summary>
        void DownloadFW(object sender, RoutedEventArgs e)
        {
            try
            {
                this.TimerRefreshPortables.IsEnabled = false;
                this.IsEnabled = false;
                progress.Visibility = Visibility.Visible;
                lblStatus.Visibility = Visibility.Visible;
                DoEvents();

                #region TRX Firmware download
                // Only the first TRX is updated. The DSP and SCU images are allowed on a matching
                // major or from major below 11 to 11; WLAN from below 11 to 12. They are sent in
                // the order DSP, WLAN, SCU.
                if (Stack != null && Stack.TRX[0].IsConnected)
                {
                    bool updateDSP = TRX_DSP.Data != null && (Stack.TRX[0].DSPVersion.Major == TRX_DSP.Version.Major ||
                                                              (Stack.TRX[0].DSPVersion.Major < 11 && TRX_DSP.Version.Major == 11));
                    bool updateSCU = TRX_SCU.Data != null && (Stack.TRX[0].SCUVersion.Major == TRX_SCU.Version.Major ||
                                                              (Stack.TRX[0].SCUVersion.Major < 11 && TRX_SCU.Version.Major == 11));
                    bool updateWLAN = TRX_WLAN.Data != null && (Stack.TRX[0].WLANVersion.Major == TRX_WLAN.Version.Major ||
                                                                (Stack.TRX[0].WLANVersion.Major < 11 && TRX_WLAN.Version.Major == 12));
                    if (updateDSP) DownloadFWToTRX(TRX_DSP.Data, FirmwareDestination.DSP);
                    if (updateWLAN) DownloadFWToTRX(TRX_WLAN.Data, FirmwareDestination.WLAN);
                    if (updateSCU) DownloadFWToTRX(TRX_SCU.Data, FirmwareDestination.SCU);
                }
                #endregion

                #region Portables Firmware download
                foreach (var p in Portables)
                {
                    // TX devices take the TX images and all others the RX images; a device with
                    // neither image present is skipped without opening its port.
                    Firmware dsp = p.Type == SlotType.TX ? TX_PORTABLE_DSP : RX_PORTABLE_DSP;
                    Firmware wlan = p.Type == SlotType.TX ? TX_PORTABLE_WLAN : RX_PORTABLE_WLAN;
                    if (dsp.Data == null && wlan.Data == null) continue;
                    SerialPort port = p.Port;
                    try
                    {
                        port.Open();
                        // The DSP image goes to slot 5 and is followed by an explicit flash
                        // command, while the WLAN image goes to slot 0 with no such step.
                        if (dsp.Data != null && p.CanUpdateDSP)
                        {
                            DownloadFWToPortable(p, dsp.Data, 5);
                            lblStatus.Text = string.Format("Write DSP of Portable {0} to Flash", p.Name);
                            DoEvents();
                            PortableStack.FlashDSPFW(port);
                        }
                        if (wlan.Data != null && p.CanUpdateWLAN)
                            DownloadFWToPortable(p, wlan.Data, 0);
                    }
                    finally
                    {
                        // Closing here keeps the port free for the next scan even when a transfer
                        // throws.
                        port.Close();
                    }
                }
                #endregion

                MessageBox.Show("Firmware update complete.\nDisconnect all portables and restart XIRIUM TRX.");
                // Closed once the finally below has enabled the window again: Closing refuses it
                // while disabled, and stops the timer the finally restarts.
                Dispatcher.BeginInvoke(new Action(this.Close));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            finally
            {
                lblStatus.Text = "";
                lblStatus.Visibility = Visibility.Hidden;
                progress.Visibility = Visibility.Hidden;
                this.IsEnabled = true;
                this.TimerRefreshPortables.IsEnabled = true;
            }
        }

        /// <summary>
        /// Drives the TRX's own download state machine until it reports Finished, polling every 10
        /// ms. The loop has no other exit, so it keeps running while the stack stays in any other
        /// state.
        /// </summary>
        void DownloadFWToTRX(byte[] firmware, FirmwareDestination destination)
        {
            if (!Stack.TRX[0].IsConnected)
                return;
            FirmwareDownloadState state = Stack.TRX[0].StartFirmwareDownload(firmware, destination);
            lblStatus.Text = string.Format("Update {0} Firmware of TRX - {1}", destination, state);
            progress.Value = 0;
            progress.Maximum = firmware.Length;
            DoEvents();

            DateTime lastTransaction = DateTime.Now;

            while (state != FirmwareDownloadState.Finished)
            {
                progress.Value = Stack.TRX[0].FirmwareBytesSend;
                // A new fragment is sent when the previous frame is confirmed, or after 5 s
                // without confirmation; the same call is therefore also the resend path.
                if (state == FirmwareDownloadState.Downloading &&
                    (Stack.TRX[0].FrameSendSuccessfully ||
                        lastTransaction.AddSeconds(5) < DateTime.Now))
                {
                    state = Stack.TRX[0].SendFirmwareFragment();
                    lastTransaction = DateTime.Now;
                }
                // In the flashing phase the same call is used to poll for completion.
                if (state == FirmwareDownloadState.Flashing)
                    state = Stack.TRX[0].SendFirmwareFragment();

                switch (state)
                {
                    case FirmwareDownloadState.Downloading:
                        lblStatus.Text = string.Format("Update {0} Firmware of TRX - {1}", destination, state);
                        break;
                    case FirmwareDownloadState.Flashing:
                        lblStatus.Text = string.Format("Writing DSP Firmware to Flash");
                        break;
                }

                DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Splits the image into fragments of at most 100 bytes, each prefixed with a 16-bit
        /// fragment number and a 16-bit length. The last fragment is numbered -1. A 250-byte image
        /// is sent as fragments 0 and 1 of 100 bytes, then 50 bytes numbered -1. An empty image
        /// sends nothing.
        /// </summary>
        void DownloadFWToPortable(PortableStack portable, byte[] firmware, byte destination)
        {
            if (destination == 5)
                lblStatus.Text = string.Format("Downloading DSP Firmware to Portable {0}", portable.Name);
            else if (destination == 0)
                lblStatus.Text = string.Format("Downloading WLAN Firmware to Portable {0}", portable.Name);
            else throw new ArgumentException("destination");
            progress.Value = 0;
            progress.Maximum = firmware.Length;
            DoEvents();

            int bytesSend = 0;
            int fragmentNr = 0;
            int failCount = 0;

            while (bytesSend < firmware.Length)
            {
                int fragmentLength = Math.Min(100, firmware.Length - bytesSend);
                byte[] buff = new byte[fragmentLength + 4];
                bool lastFragment = bytesSend + fragmentLength == firmware.Length;
                if (lastFragment)
                    fragmentNr = -1;
                BitConverter.GetBytes((short)fragmentNr).CopyTo(buff, 0);
                BitConverter.GetBytes((short)fragmentLength).CopyTo(buff, 2);
                Array.Copy(firmware, bytesSend, buff, 4, fragmentLength);

                // A fragment is retried after 400 ms, keeping the same number and offset. Five
                // consecutive failures are retried, and the sixth throws; a success resets the
                // count.
                bool sendSucessful = PortableStack.DownloadFWChunck(portable.Port, buff, destination);
                if (sendSucessful == false)
                {
                    if (failCount == 5)
                        throw new InvalidOperationException();
                    failCount++;
                    Thread.Sleep(400);
                    continue;
                }
                else
                {
                    bytesSend += fragmentLength;
                    fragmentNr += 1;
                    failCount = 0;
                }

                progress.Value = bytesSend;
                DoEvents();
            }
        }
        #endregion

        #region INotifyPropertyChanged implementation
        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
        #endregion

        /// <summary>
        /// Rescans all ports and keeps devices whose XVersion matches the window's. It computes
        /// their eligibility against the images loaded so far (null before any package, giving
        /// false) and publishes the new list.
        /// </summary>
        void OnRefreshPortables(object sender, RoutedEventArgs e)
        {
            var p = PortableStack.Scan();
			p = p.Where((v) => v.XVersion == XVersion).ToList();
            foreach (var d in p)
                d.UpdateCanupdate((d.Type == SlotType.RX ? RX_PORTABLE_DSP : TX_PORTABLE_DSP), (d.Type == SlotType.RX ? RX_PORTABLE_WLAN : TX_PORTABLE_WLAN));
            this.Portables = p;
            OnPropertyChanged("Portables");
        }

        /// <summary>
        /// Hands a fixed web address to the shell, which opens it in the default handler.
        /// </summary>
        void OnRegister(object sender, RoutedEventArgs e)
        {
            Process.Start("http://www.vendor.example");
        }

        void OnAbout(object sender, RoutedEventArgs e)
        {
            // Shown modally, so this window waits until the about box closes.
            AboutWnd awnd = new AboutWnd();
            awnd.ShowDialog();
        }
    }
}
