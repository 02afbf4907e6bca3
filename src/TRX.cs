/*
 * Models one transceiver sub-unit (numbered 1 to 5) that owns four slots and the portables they
 * hold, keeps their state current from incoming messages, and sends requests through its TRXStack.
 * Each outgoing request is a Prepare… call on the stack followed by SendAll. OnReceive decodes
 * message payloads, whose values start at byte 8, into properties of this object, its slots or its
 * portables. Going from disconnected to connected runs QueryAllInformation, whose answers come
 * back through OnReceive. A firmware download is a polled state machine: StartFirmwareDownload
 * sends the first fragment, and the caller keeps calling SendFirmwareFragment, which reads the
 * acknowledgement flags that OnReceive sets.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Text;
using System.Diagnostics;

namespace DRARIZO.UI
{
    /// <summary>
    /// The properties that have explicit setters raise PropertyChanged only when their value
    /// actually changes.
    /// </summary>
    public class TRX : INotifyPropertyChanged
    {

        private int _WLanChannel;

        public TRXStack Stack { get; private set; }
        public int SubUnitNr { get; private set; }
        /// <summary>
        /// Holds four slots at indexes 0 to 3, numbered 1 to 4, so OnReceive maps a slotId of n to
        /// Slots[n - 1].
        /// </summary>
        public Slot[] Slots { get; private set; }

        /// <summary>
        /// Holds 17 ids: 0, then three groups of four ids that are shifted by the sub-unit number,
        /// then 61 to 64, which stay the same for every sub-unit.
        /// </summary>
        internal List<int> ValidUnitIds { get; private set; }
        /// <summary>
        /// Keyed by each portable's UnitNr and filled once in the constructor. OnReceive uses the
        /// indexer, so a message for a unitId that is not a key throws KeyNotFoundException.
        /// </summary>
        internal Dictionary<int, Portable> Portables = new Dictionary<int, Portable>();

        /// <summary>
        /// Set to the current time on every message passed to OnReceive. It stays at
        /// DateTime.MinValue until the first message arrives.
        /// </summary>
        internal DateTime _LastPacketReceived = DateTime.MinValue;

        public TRX(TRXStack stack, int subUnitNr)
        {
            if (stack == null) throw new ArgumentNullException("stack");
            // Both checks run before any member is set, so a rejected call leaves no partly built
            // object.
            if (subUnitNr < 1 || subUnitNr > 5) throw new ArgumentOutOfRangeException("subUnitNr");

            Stack = stack;
            SubUnitNr = subUnitNr;
            
            Slots = new Slot[4];

            // Sub-unit 1 is the master and sub-unit 2 the slave; sub-units 3 to 5 are neither.
            IsMaster = (subUnitNr == 1);
            IsSlave = (subUnitNr == 2);

            ValidUnitIds = new List<int> { 0, 1, 2, 3, 4, 21, 22, 23, 24, 41, 42, 43, 44, 61, 62, 63, 64 };

            // Only indexes 1 to 12 are shifted by (subUnitNr - 1) * 4. For sub-unit 2 they become
            // 5 to 8, 25 to 28 and 45 to 48, while 0 and 61 to 64 stay as they are.
            for (int i = 1; i <= 12; i++) ValidUnitIds[i] += (subUnitNr - 1) * 4;

            for (int i = 0; i < Slots.Length;i++)
            {
                // The slot is given its 1-based number, and its portables are read right after it
                // is built.
                Slots[i] = new Slot(this, i + 1);

                Portable[] ports = Slots[i].Portables;

                for (int port = 0; port < ports.Length; port++)
                {
                    Portable p = ports[port];
                    // Dictionary.Add throws ArgumentException if two portables report the same
                    // UnitNr.
                    Portables.Add(p.UnitNr, p);
                }
            }
        }

        /// <summary>
        /// Inside this class, this nested delegate hides System.Action.
        /// </summary>
        delegate void Action();

        /// <summary>
        /// A single static TraceSource named "TRX" is shared by all instances. Whether its messages
        /// appear depends on how that source is configured.
        /// </summary>
        static TraceSource Tracer = new TraceSource("TRX");

        public bool IsMaster { get; private set; }
        public bool IsSlave { get; private set; }

        private bool _IsConnecting = false;
        public bool IsConnecting
        {
            get { return _IsConnecting; }
            set
            {
                // The early return suppresses PropertyChanged when the value does not change.
                if (_IsConnecting == value) return;
                _IsConnecting = value;
                OnPropertyChanged("IsConnecting");
            }
        }

        private bool _IsConnected = false;
        public bool IsConnected
        {
		    get { return _IsConnected; }
            internal set
            {
                // Because of this guard, the query or reset below runs only when the connection
                // state actually changes, not on repeated assignments.
                if (_IsConnected == value) return;

                _IsConnected = value;

                OnPropertyChanged("IsConnected");

                if (_IsConnected)
                {
                    Tracer.TraceInformation("TRX {0} got connected", SubUnitNr);
                    // Only the requests are sent here. The answers arrive later through OnReceive
                    // and fill the version, channel, power, slot and sync properties.
                    QueryAllInformation();
                }
                else
                {
                    // reset to undef
                    foreach (Slot sl in Slots)
                    {
                        // Clears the slot state so that values from the previous connection are
                        // not shown as current.
                        sl.Type = SlotType.Undef;
                        sl.SyncInProgress = false;
                    }
                }
            }
        }

        /// <summary>
        /// The Version properties and TXPower are set only in OnReceive and raise no
        /// PropertyChanged when they change.
        /// </summary>
        public Version WLANVersion { get; private set; }

        public Version SCUVersion { get; set; }

        public Version HMIVersion { get; private set; }

        public Version DSPVersion { get; private set; }

        public string TXPower { get; private set; }

        /// <summary>
        /// Updated from WirelessChannelIndication. Assigning it only changes the local value;
        /// SetWlanChannel is what sends the request to the device.
        /// </summary>
        public int WLanChannel
        {
		    get { return _WLanChannel; }
            set
            {
                if (_WLanChannel == value) return;
                _WLanChannel = value;
                OnPropertyChanged("WLanChannel");
            }
        }

        /// <summary>
        /// Offers only channels 36 and 48, and the sequence is produced again on each enumeration.
        /// </summary>
        public IEnumerable<int> WLanChannels {
            get {
                yield return 36;
                yield return 48;
            }
        }

        public void SetWlanChannel(int channel)
        {
            // The channel is cast to byte, so only its low 8 bits are sent, followed by two fixed
            // 0xCC bytes. WLanChannel is not changed here; it changes only when the device reports
            // the channel back.
            Stack.PrepareSendToTRX(this, MessageID.SetWirelessChannel, new byte[] { (byte)channel, 0xCC, 0xCC });
            Stack.SendAll();
        }

        public void SetTempOffset(short offset)
        {
            // BitConverter writes the two bytes in the machine's byte order. On little-endian
            // hardware an offset of -5 is sent as FB FF.
            byte[] data = BitConverter.GetBytes(offset);

            Stack.PrepareSendToTRX(this, MessageID.SetTemperatureOffset, data);
            Stack.SendAll();
        }

        internal void OnReceive(MessageID msg, int slotId, int unitId, byte[] data)
        {
            _LastPacketReceived = DateTime.Now;

            // Only slot ids 1 to 4 resolve to a slot. Ids such as 0, 5 and 6 leave sl null, and
            // only the cases that check unitId or slotId themselves use them.
            Slot sl = (slotId != 0 && slotId <= 4) ? Slots[slotId - 1] : null;

            switch (msg)
            {
                case MessageID.HMIVersionIndication:
                {
                    // The HMI version is read only from slot 6, the slot that QueryAllInformation
                    // sends GetHMIVersion to. Byte 9 is the major part and byte 8 the minor part.
                    if (slotId == 6) HMIVersion = new Version(data[9], data[8]);
                    break;
                }
                case MessageID.VersionIndication:
                {
                    if (unitId == 0) // trx
                    {
                        switch (slotId)
                        {
                            case 0: // WLAN
                                // This is a little-endian 16-bit value split into hundreds and
                                // remainder. For example, bytes 0x0C 0x01 give 268, which becomes
                                // Version 2.68.
                                int v = data[8] | data[9] << 8;
                                WLANVersion = new Version(v/100, v%100);
                                break;
                            case 5: // DSP
                                DSPVersion = new Version(data[9], data[8]);
                                break;
                        }
                    }
                    else // portable
                    {
                        // A portable's DSP version uses the same byte order as the unit's DSP
                        // version.
                        if (unitId != 0) Portables[unitId].DSPVersion = new Version(data[9], data[8]);
                    }
                    break;
                }
                case MessageID.TxPowerIndication:
                    {
                        // Maps the reported level code to text. Any code not listed becomes
                        // "Undef".
                        switch (data[8])
                        {
                            case 1:
                                TXPower = "Automatic"; break;
                            case 0:
                                TXPower = "Power level between 0-3dbm"; break;
                            case 3:
                                TXPower = "Power level between 3-6dbm"; break;
                            case 6:
                                TXPower = "Power level between 6-9dbm"; break;
                            case 9:
                                TXPower = "Power level between 9-12dbm"; break;
                            case 12:
                                TXPower = "Power level between 12-15dbm"; break;
                            case 15:
                                TXPower = "Power level between 15-17dbm"; break;
                            case 17:
                                TXPower = "Power level between 17-20dbm"; break;
                            case 20:
                                TXPower = "Power level greater than 20dbm"; break;
                            default :
                                TXPower = "Undef"; break;
                        }
                        break;
                    }
                case MessageID.WirelessChannelIndication:
                    {
                        WLanChannel = data[8];
                        break;
                    }
                case MessageID.SlotTypeIndication:
                    {
                        // These two cases use sl directly, so they expect a slotId from 1 to 4.
                        sl.Type = (SlotType)data[8];
                        break;
                    }
                case MessageID.GainStatusIndication:
                    {
                        sl.Gain = data[8];
                        break;
                    }
                case MessageID.TransmissionQualityIndication:
                    {
                        // The portable cases read the single status byte at offset 8 and cast it
                        // to the matching enum, or store it as it is.
                        Portables[unitId].TransmissionQuality = (TransmissionQuality)data[8];
                        break;
                    }
                case MessageID.ActualTxQualityIndication:
                    {
                        Portables[unitId].ActualTransmissionQuality = data[8];
                        break;
                    }
                case MessageID.BatteryLevelIndication:
                    {
                        Portables[unitId].BatteryLevel = (BatteryLevel)data[8];
                        break;
                    }
                case MessageID.ActualBatteryLevelIndication:
                    {
                        byte level = data[8];

                        // Raw readings below 176 become level 0. Higher readings are scaled to
                        // levels 1 to 6.
                        if (level < 176) level = 0; else
                        {
                            double ratio = 5.166666666666667;
                            // The int difference is divided as a double, and the byte cast drops
                            // the fraction. For example, 190 gives 1 + 14 / 5.1667 = 3.71, which
                            // becomes 3. 255 gives 16, which is capped to 6 on the next line.
                            level = (byte)(1 + (level - 176) / ratio);
                            if (level > 6) level = 6;
                        }
                        
                        Portables[unitId].ActualBatteryLevel = level;
                        break;
                    }
                case MessageID.GetMuteStatusIndication:
                    {
                        // Unit id 0 is skipped, so these cases act only on portables.
                        if (unitId != 0) Portables[unitId].Muted = (MuteStatus)data[8];
                        break;
                    }
                case MessageID.MuteStatusIndication:
                    {
                        if (unitId != 0) Portables[unitId].Muted = (MuteStatus)data[8];
                        break;
                    }
                case MessageID.MuteButtonGuardIndication:
                    {
                        if (unitId != 0) Portables[unitId].MuteGuard = (data[8] != 0);
                        break;
                    }
                case MessageID.PhantomPowerStatusIndication:
                    {
                        if (unitId != 0) Portables[unitId].PhantomPowerState = (data[8] != 0);
                        break;
                    }
                case MessageID.AudioMuxStatusIndication:
                    {
                        // A single message carries one mux byte for each of the four slots, at
                        // offsets 8 to 11.
                        Slots[0].RXMux = data[8];
                        Slots[1].RXMux = data[9];
                        Slots[2].RXMux = data[10];
                        Slots[3].RXMux = data[11];
                        break;
                    }
                case MessageID.MeteringIndication:
                    {
                        if (sl != null)
                        {
                            // This is a 24-bit little-endian value. For example, bytes 0x10 0x20
                            // 0x03 give 0x032010 = 204816.
                            sl.MeteringValue = (data[10] << 16) | (data[9] << 8) | data[8];
                        }
                        break;
                    }
                case MessageID.SyncStatusIndication:
                    {
                        switch (unitId)
                        {
                            // Ids 61 to 64 refer to slots 1 to 4 themselves and are the same for
                            // every sub-unit. The sync flag is true only while byte 17 equals 4.
                            case 61: Slots[0].SyncInProgress = (data[17] == 4); break;
                            case 62: Slots[1].SyncInProgress = (data[17] == 4); break;
                            case 63: Slots[2].SyncInProgress = (data[17] == 4); break;
                            case 64: Slots[3].SyncInProgress = (data[17] == 4); break;
                            // Any other non-zero id is treated as a portable and receives the raw
                            // status. Id 0 is ignored.
                            default: if (unitId != 0) Portables[unitId].SyncStatus = (SyncStatus)data[17]; break;
                        }
                        break;
                    }
                case MessageID.DownloadFirmwareResponse:
                    {
                        // This reads the echoed fragment number as little-endian. 0xFFFF is turned
                        // into -1 because the last fragment is sent with the short value -1, whose
                        // bytes are FF FF.
                        int fragmentNr = (data[9] << 8) | data[8];
                        if (fragmentNr == 65535) fragmentNr = -1;
                        // The acknowledgement counts only if it names the fragment that is
                        // currently outstanding. SendFirmwareFragment reads this flag on its next
                        // call.
                        FrameSendSuccessfully = (fragmentNr == this.FirmwareFragmentNr);
                        break;
                    }
                case MessageID.DSPFirmwareWriteComplete:
                    {
                        // This moves a DSP download out of the Flashing state on the next
                        // SendFirmwareFragment call.
                        this.FlashedSuccessfully = true;
                        break;
                    }
            }
        }

        #region Update Functions

        /// <summary>
        /// Each request is prepared and then sent on its own with SendAll, instead of being
        /// batched.
        /// </summary>
        public void QueryAllInformation()
        {
            Stack.PrepareSendToTRX(this, MessageID.GetVersion, new byte[] { 0x00 });
            Stack.SendAll();

            Stack.PrepareSendToTRX(this, MessageID.GetWirelessChannel, new byte[] { });
            Stack.SendAll();

            // Slot 5 is asked for its version and slot 6 for its HMI version. Their answers match
            // the slotId 5 and slotId 6 cases in OnReceive.
            Stack.PrepareSendToSlot(this, 5, MessageID.GetVersion, new byte[] {});
            Stack.SendAll();

            Stack.PrepareSendToSlot(this, 6, MessageID.GetHMIVersion, new byte[] { });
            Stack.SendAll();

            Stack.PrepareSendToTRX(this, MessageID.GetTxPower, new byte[] { });
            Stack.SendAll();

            // Sub-unit 1 queries SCU slot types 1 to 4 and sub-unit 2 queries 5 to 8. Sub-units 3
            // to 5 send only the common requests above.
            if (SubUnitNr == 1)
            {
                Stack.PrepareSendToSCU(1, MessageID.GetSlotType, new byte[] { });
                Stack.SendAll();
                Stack.PrepareSendToSCU(2, MessageID.GetSlotType, new byte[] { });
                Stack.SendAll();
                Stack.PrepareSendToSCU(3, MessageID.GetSlotType, new byte[] { });
                Stack.SendAll();
                Stack.PrepareSendToSCU(4, MessageID.GetSlotType, new byte[] { });
                Stack.SendAll();

                Stack.PrepareSendToUnit(1, 1, 61, MessageID.GetSyncStatus, new byte[] { });
                Stack.SendAll();
                Stack.PrepareSendToUnit(1, 2, 62, MessageID.GetSyncStatus, new byte[] { });
                Stack.SendAll();
                Stack.PrepareSendToUnit(1, 3, 63, MessageID.GetSyncStatus, new byte[] { });
                Stack.SendAll();
                Stack.PrepareSendToUnit(1, 4, 64, MessageID.GetSyncStatus, new byte[] { });
                Stack.SendAll();
                // The battery request goes to slot 5 with unit id 0, after the four slot sync
                // requests.
                Stack.PrepareSendToUnit(1, 5, 0, MessageID.GetActualBatteryLevel, new byte[] { });
                Stack.SendAll();
            }

            if (SubUnitNr == 2)
            {
                Stack.PrepareSendToSCU(5, MessageID.GetSlotType, new byte[] { });
                Stack.SendAll();
                Stack.PrepareSendToSCU(6, MessageID.GetSlotType, new byte[] { });
                Stack.SendAll();
                Stack.PrepareSendToSCU(7, MessageID.GetSlotType, new byte[] { });
                Stack.SendAll();
                Stack.PrepareSendToSCU(8, MessageID.GetSlotType, new byte[] { });
                Stack.SendAll();

                Stack.PrepareSendToUnit(2, 1, 61, MessageID.GetSyncStatus, new byte[] { });
                Stack.SendAll();
                Stack.PrepareSendToUnit(2, 2, 62, MessageID.GetSyncStatus, new byte[] { });
                Stack.SendAll();
                Stack.PrepareSendToUnit(2, 3, 63, MessageID.GetSyncStatus, new byte[] { });
                Stack.SendAll();
                Stack.PrepareSendToUnit(2, 4, 64, MessageID.GetSyncStatus, new byte[] { });
                Stack.SendAll();
                Stack.PrepareSendToUnit(2, 5, 0, MessageID.GetActualBatteryLevel, new byte[] { });
                Stack.SendAll();
            }
        }

        #endregion

        #region PropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propName)
        {
            // The event is raised only when at least one handler is attached.
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
        #endregion

        #region DSP Firmware

        /// <summary>
        /// This counts only acknowledged bytes. It grows by one fragment length after each accepted
        /// acknowledgement, not when a fragment is sent.
        /// </summary>
        int _FirmwareBytesSend = 0;
        public int FirmwareBytesSend
        {
            get { return _FirmwareBytesSend; }
            internal set
            {
                if (_FirmwareBytesSend == value) return;
                _FirmwareBytesSend = value;
                OnPropertyChanged("FirmwareBytesSend");
            }
        }

        /// <summary>
        /// Cleared before every fragment is sent and set by OnReceive when the matching
        /// acknowledgement arrives.
        /// </summary>
        bool _FrameSendSuccessfully = false;
        public bool FrameSendSuccessfully
        {
            get { return _FrameSendSuccessfully; }
            internal set
            {
                if (_FrameSendSuccessfully == value) return;
                _FrameSendSuccessfully = value;
                OnPropertyChanged("FrameSendSuccessfully");
            }
        }
        bool _FlashedSuccessfully = false;
        public bool FlashedSuccessfully
        {
            get { return _FlashedSuccessfully; }
            internal set
            {
                if (_FlashedSuccessfully == value) return;
                _FlashedSuccessfully = value;
                OnPropertyChanged("FlashedSuccessfully");
            }
        }

        /// <summary>
        /// A non-null value means a download is in progress. Every finish or cancel path sets it
        /// back to null.
        /// </summary>
        byte[] Firmware = null;
        /// <summary>
        /// Counts fragments from 0, but the last fragment is sent as -1.
        /// </summary>
        short FirmwareFragmentNr = 0;
        /// <summary>
        /// Holds the length of the fragment that is waiting for an acknowledgement. A value of 0
        /// means nothing has been sent yet, which keeps the first call from being counted as a
        /// retry.
        /// </summary>
        short FirmwareFragmentLength = 0;
        int FirmwareFragmentRetryCount = 0;
        FirmwareDestination FirmwareDestination = FirmwareDestination.DSP;

        public FirmwareDownloadState StartFirmwareDownload(byte[] firmware, FirmwareDestination fwDestination)
        {
            // Only the master can start a download, and only one download can run at a time.
            // Either check throws before any state is changed.
            if (SubUnitNr != 1) throw new Exception("Firmware update is just available for master unit....");

            if (Firmware != null) throw new Exception("A Firmware Update is already in progress....");

            if (firmware == null) throw new ArgumentNullException("firmware");

            Firmware = firmware;

            FirmwareBytesSend = 0;
            FirmwareFragmentNr = 0;
            FirmwareFragmentLength = 0;
            FirmwareFragmentRetryCount = 0;

            FrameSendSuccessfully = false;
            FlashedSuccessfully = false;

            this.FirmwareDestination = fwDestination;

            Tracer.TraceInformation("Start Firmware {1} Download ({0} Bytes)", Firmware.Length, FirmwareDestination);

            // Sends fragment 0 right away and returns Downloading, unless the firmware is empty.
            return SendFirmwareFragment();
        }

        /// <summary>
        /// Meant to be called repeatedly. Each call reads the acknowledgement flags, then moves on,
        /// resends, starts flashing or finishes, and returns the resulting state.
        /// </summary>
        public FirmwareDownloadState SendFirmwareFragment()
        {
            if (Firmware == null) throw new Exception("No Firmware Update in progress....");

            if (SubUnitNr != 1) throw new Exception("Firmware update is just available for master unit....");

            // With an empty firmware array, the very first call lands here and returns Flashing
            // without sending any fragment.
            if (FirmwareBytesSend == Firmware.Length && FlashedSuccessfully == false)
            {
                // everything write done 
                // waiting for the device to respond that the flashing is finished
                return FirmwareDownloadState.Flashing;
            }

            if (FirmwareBytesSend == Firmware.Length && FlashedSuccessfully)
            {
                // complete....
                Firmware = null;
                FirmwareBytesSend = 0;
                FirmwareFragmentNr = 0;
                FirmwareFragmentLength = 0;

                FrameSendSuccessfully = false;
                FlashedSuccessfully = false;

                return FirmwareDownloadState.Finished;
            }

            // The outstanding fragment was acknowledged, so the download moves past it. The code
            // below then sends the next fragment.
            if (FrameSendSuccessfully)
            {
                Tracer.TraceInformation("Successfully downloaded Firmware Fragment {0} ({1} Bytes)", FirmwareFragmentNr, FirmwareFragmentLength);

                FirmwareBytesSend += FirmwareFragmentLength;

                FirmwareFragmentLength = 0;
                FirmwareFragmentNr++;
                FirmwareFragmentRetryCount = 0;

                if (FirmwareBytesSend == Firmware.Length)
                {
                    Tracer.TraceInformation("Firmware Download complete");

                    // flashing is for DSP only....on SCU and WLAN there
                    // is no need for flashing, only for writing the firmware

                    if (FirmwareDestination != FirmwareDestination.DSP)
                    {
                        Firmware = null;
                        FirmwareBytesSend = 0;
                        FirmwareFragmentNr = 0;
                        FirmwareFragmentLength = 0;

                        FrameSendSuccessfully = false;
                        FlashedSuccessfully = false;

                        // everything completely down
                        return FirmwareDownloadState.Finished;
                    }

                    // A DSP download is not finished until this write-to-flash command is
                    // confirmed by DSPFirmwareWriteComplete.
                    Stack.PrepareSendToUnit(SubUnitNr, 5, 0, MessageID.DSPFirmwareWritetoFlash, new byte[] { });
                    Stack.SendAll();
                    return FirmwareDownloadState.Flashing;
                }

            }
            else
            {
                // Without an acknowledgement, the same fragment is sent again, because the byte
                // count and the fragment number have not moved.
                if (FirmwareFragmentLength != 0)
                {
                    FirmwareFragmentRetryCount++;

                    // One original send plus five resends are allowed. The sixth call without an
                    // acknowledgement resets all download state and throws.
                    if (FirmwareFragmentRetryCount > 5)
                    {
                        Tracer.TraceInformation("Failed to download Firmware Fragment {0} ({1} Bytes) - Cancel", FirmwareFragmentNr, FirmwareFragmentLength);
                        Firmware = null;
                        FirmwareBytesSend = 0;
                        FirmwareFragmentNr = 0;
                        FirmwareFragmentLength = 0;

                        FrameSendSuccessfully = false;
                        FlashedSuccessfully = false;
                        throw new OperationCanceledException();
                    }
                    else
                    {
                        Tracer.TraceInformation("Failed to download Firmware Fragment {0} ({1} Bytes) - Retry {2}", FirmwareFragmentNr, FirmwareFragmentLength, FirmwareFragmentRetryCount);
                    }
                }
                
            }

            // Fragments are at most 100 bytes. For example, 250 bytes are sent as fragment 0 (100
            // bytes), fragment 1 (100 bytes) and fragment -1 (50 bytes).
            FirmwareFragmentLength = (short)Math.Min(100, (Firmware.Length - FirmwareBytesSend));
            byte[] data = new byte[FirmwareFragmentLength + 4];

            Tracer.TraceInformation("Download Firmware Fragment {0} ({1} Bytes)", FirmwareFragmentNr, FirmwareFragmentLength);

            bool isLast = (FirmwareBytesSend + FirmwareFragmentLength == Firmware.Length);
            
            if (isLast) FirmwareFragmentNr = -1;
            
            // The header is the fragment number (2 bytes) and the fragment length (2 bytes), both
            // in machine byte order, followed by the firmware bytes.
            BitConverter.GetBytes(FirmwareFragmentNr).CopyTo(data, 0);
            BitConverter.GetBytes(FirmwareFragmentLength).CopyTo(data, 2);
            
            Array.Copy(Firmware, FirmwareBytesSend, data, 4, FirmwareFragmentLength);

            int unitId; 
            int slotId;
            
            // Chooses the addressing values for each destination. Any other destination throws
            // before anything is sent.
            switch (FirmwareDestination)
            {
                case FirmwareDestination.DSP:
                    unitId = 5;
                    slotId = 1;
                    break;

                case FirmwareDestination.SCU:
                    unitId = 0;
                    slotId = 0;
                    break;

                case FirmwareDestination.WLAN:
                    unitId = 0;
                    slotId = 1;
                    break;

                default:
                    throw new NotSupportedException(FirmwareDestination.ToString());
            }

            // Cleared before sending so that an earlier acknowledgement cannot be taken as the
            // answer to this fragment.
            FrameSendSuccessfully = false;
            
            Stack.PrepareSendToUnit(slotId, unitId, 0, MessageID.DownloadFirmware, data);
            Stack.SendAll();

            return FirmwareDownloadState.Downloading;
        }

        #endregion
    }
}
