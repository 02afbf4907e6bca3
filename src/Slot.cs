/*
 * Represents one audio slot of a TRX with its three portables and combines their states into
 * values for the user interface. The constructor creates the portables and subscribes to their
 * PropertyChanged, so any portable change announces every combined property again. Combined values
 * are computed on each read, mostly from the portables whose SyncStatus is Associated. Setting
 * Type pushes the type to all portables and queues status queries, and the mux, gain, metering and
 * link methods queue messages on the shared TRXStack and flush them with SendAll.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;

namespace DRARIZO.UI
{
    public class Slot : INotifyPropertyChanged
    {
        private const int FullScale = 0x1000000; // = 2^24 = 16777216

        /// <summary>
        /// Each sub-unit owns a block of four slots and the three portables use offsets 0, 20 and
        /// 40, so SubUnitNr 2 and slot 1 give unit numbers 5, 25 and 45. On a slave TRX slot 2 gets
        /// channel 6.
        /// </summary>
        public Slot(TRX trx, int nr)
        {
            Nr = nr;

            // the physical channels on master TRX are the same as the virtual channels
            // for the slave TRX they're different
            ChannelNr = trx.IsMaster ? nr : (nr + 4);

            TRX = trx;
            Stack = trx.Stack;

            Portables = new Portable[3];
            Portables[0] = new Portable(this, (((trx.SubUnitNr - 1) * 4) + nr));
            Portables[1] = new Portable(this, (20 + ((trx.SubUnitNr - 1) * 4) + nr));
            Portables[2] = new Portable(this, (40 + ((trx.SubUnitNr - 1) * 4) + nr));

            Portables[0].PropertyChanged += new PropertyChangedEventHandler(Portable_PropertyChanged);
            Portables[1].PropertyChanged += new PropertyChangedEventHandler(Portable_PropertyChanged);
            Portables[2].PropertyChanged += new PropertyChangedEventHandler(Portable_PropertyChanged);
        }

        /// <summary>
        /// Any portable change announces all combined values again, since each may depend on it.
        /// When the slot's combined status is anything but Associated, the meter falls to 0 and the
        /// gain becomes unknown.
        /// </summary>
        private void Portable_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged("Muted");
            OnPropertyChanged("MuteGuard");
            OnPropertyChanged("SyncStatus");
            OnPropertyChanged("BatteryLevel");
            OnPropertyChanged("ActualBatteryLevel");
            OnPropertyChanged("PhantomPowerState");
            OnPropertyChanged("TransmissionQuality"); 
            OnPropertyChanged("ActualTransmissionQuality");

            if (SyncStatus != SyncStatus.Associated)
            {
                MeteringValue = 0;
                Gain = null;
            }
        }

        public TRXStack Stack { get; private set; }
        public TRX TRX { get; private set; }
        public int Nr { get; private set; }
        public int ChannelNr { get; private set; }
        public Portable[] Portables { get; private set; }

        /// <summary>
        /// Builds a new list on each read, in the order of Portables.
        /// </summary>
        public List<Portable> AssociatedPortables
        {
            get
            {
                List<Portable> p = new List<Portable>();

                foreach (Portable q in Portables)
                    if (q.SyncStatus == DRARIZO.UI.SyncStatus.Associated)
                        p.Add(q);

                return p;
            }
        }

        private string _Name;
        public string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                if (_Name == value) return;

                _Name = value;
                OnPropertyChanged("Name");
            }
        }
        
        private SlotType _Type;
        public SlotType Type
        {
            get
            {
                return _Type;
            }
            internal set
            {
                // Only a real change is announced, but the queries below run on every assignment,
                // so setting the same type again refreshes the portable data.
                if (_Type != value)
                {
                    _Type = value;
                    OnPropertyChanged("Type");
                }

                if (_Type != SlotType.Undef)
                   if (_Type == SlotType.TX)
                   {
                       // In TX only portable 0 is asked for gain and phantom power.
                       if (Portables[0].SyncStatus == DRARIZO.UI.SyncStatus.Associated)
                       {
                           Stack.PrepareSendToUnit(Portables[0], MessageID.GetGainStatus /*19*/, new byte[0]);
                           Stack.SendAll();
                        
                           Stack.PrepareSendToUnit(Portables[0], MessageID.GetPhantomPowerStatus /*87*/, new byte[0]);
                           Stack.SendAll();
                       }
                       else // Then we must look for it!
                       {
                           Portables[0].ForceQueryTXPortableInfo = true; // the slot will remember and fetch this data if the portable turns up
                           Stack.PrepareSendToUnit(Portables[0].TRX.SubUnitNr, Portables[0].Slot.Nr, Portables[0].UnitNr, MessageID.GetSyncStatus /*35*/, new byte[0]);
                           Stack.SendAll();
                       }
                   }
                   else
                       foreach (Portable k in Portables)
                       {
                           // In RX every portable's sync status is asked, addressed by number
                           // because they may not be associated yet.
                           Stack.PrepareSendToUnit(k.TRX.SubUnitNr, k.Slot.Nr, k.UnitNr, MessageID.GetSyncStatus /*35*/, new byte[0]);
                           Stack.SendAll();
                       }

                foreach (Portable k in Portables) k.Type = Type; // portable will handle synced updating itself
            }
        }

        private int? _Gain;
        public int? Gain
        {
            get
            {
                return _Gain;
            }
            set
            {
                if (_Gain == value) return;

                _Gain = value;
                OnPropertyChanged("Gain");
            }
        }

        /// <summary>
        /// Unmuted wins if any associated portable is unmuted; with none associated, or none
        /// reporting, the result is null. Example: one Muted and one null gives Muted.
        /// </summary>
        public MuteStatus? Muted
        {
            get
            {
                foreach (Portable p in AssociatedPortables)
                    if (p.Muted == MuteStatus.Unmuted)
                        return MuteStatus.Unmuted;

                if (AssociatedPortables.Count == 0)
                    return null;

                foreach (Portable p in AssociatedPortables)
                    if (p.Muted != null)
                        return MuteStatus.Muted;

                return null;
            }
        }

        public bool MuteGuard
        {
            get
            {
                // if no portables OR one at least one is not guarding
                if (AssociatedPortables.Count == 0) return false;
                foreach (Portable p in AssociatedPortables)
                    if (!p.MuteGuard) return false;
                return true;
            }
        }

        private bool _SyncInProgress;
        public bool SyncInProgress
        {
            get
            {
                return _SyncInProgress;
            }
            internal set
            {
                if (_SyncInProgress == value) return;

                _SyncInProgress = value;
                OnPropertyChanged("SyncInProgress");
            }
        }

        /// <summary>
        /// Priority over all three portables: SyncInProgress, then Associated, then OutOfRange,
        /// else NotAssociated. One associated and one out-of-range portable give Associated.
        /// </summary>
        public SyncStatus SyncStatus
        {
            get
            {
                foreach (Portable p in Portables)
                    if (p.SyncStatus == DRARIZO.UI.SyncStatus.SyncInProgress) return DRARIZO.UI.SyncStatus.SyncInProgress;

                foreach (Portable p in Portables)
                    if (p.SyncStatus == DRARIZO.UI.SyncStatus.Associated) return DRARIZO.UI.SyncStatus.Associated;

                foreach (Portable p in Portables)
                    if (p.SyncStatus == DRARIZO.UI.SyncStatus.OutOfRange) return DRARIZO.UI.SyncStatus.OutOfRange;

                return DRARIZO.UI.SyncStatus.NotAssociated;
            }
        }

        #region TXPortable status
        /// <summary>
        /// Reports the weakest battery across all portables: Empty before Medium before Full.
        /// Portables whose sync state was set to anything but Associated were reset to Undef and
        /// don't count.
        /// </summary>
        public BatteryLevel BatteryLevel
        {
            get
            {
                foreach (Portable portable in Portables)
                    if (portable.BatteryLevel == DRARIZO.UI.BatteryLevel.Empty) return DRARIZO.UI.BatteryLevel.Empty;

                foreach (Portable portable in Portables)
                    if (portable.BatteryLevel == DRARIZO.UI.BatteryLevel.Medium) return DRARIZO.UI.BatteryLevel.Medium;

                foreach (Portable portable in Portables)
                    if (portable.BatteryLevel == DRARIZO.UI.BatteryLevel.Full) return DRARIZO.UI.BatteryLevel.Full;

                return DRARIZO.UI.BatteryLevel.Undef;
            }
        }

        /// <summary>
        /// Minimum over associated portables: readings of 40 and 75 give 40, while any -1 gives -1.
        /// </summary>
        public int ActualBatteryLevel
        {
            get
            {
                if (AssociatedPortables.Count == 0)
                    return -1;

                int b = int.MaxValue;

                foreach (Portable portable in AssociatedPortables)
                    if (portable.ActualBatteryLevel < b)
                        b = portable.ActualBatteryLevel;

                return b;
            }
        }
        #endregion

        /// <summary>
        /// Only a TX slot reports phantom power, taken from its first associated portable.
        /// </summary>
        public bool PhantomPowerState
        {
            get
            {
                if (Type == SlotType.TX)
                    if (AssociatedPortables.Count > 0)
                        return AssociatedPortables[0].PhantomPowerState;
                
                return false;
            }
        }

        /// <summary>
        /// Bad wins over Good and Good over OutOfRange; with no associated portables the result is
        /// Undef.
        /// </summary>
        public TransmissionQuality TransmissionQuality
        {
            get
            {
                foreach (Portable portable in AssociatedPortables)
                    if (portable.TransmissionQuality == DRARIZO.UI.TransmissionQuality.Bad) return DRARIZO.UI.TransmissionQuality.Bad;

                foreach (Portable portable in AssociatedPortables)
                    if (portable.TransmissionQuality == DRARIZO.UI.TransmissionQuality.Good) return DRARIZO.UI.TransmissionQuality.Good; 
                
                foreach (Portable portable in AssociatedPortables)
                    if (portable.TransmissionQuality == DRARIZO.UI.TransmissionQuality.OutOfRange) return DRARIZO.UI.TransmissionQuality.OutOfRange;

                return DRARIZO.UI.TransmissionQuality.Undef;
            }
        }

        /// <summary>
        /// Maximum over associated portables starting from -1, so 30 and 55 give 55 and all-unknown
        /// stays -1.
        /// </summary>
        public int ActualTransmissionQuality
        {
            get
            {
                if (AssociatedPortables.Count == 0)
                    return -1;

                int b = -1;

                foreach (Portable portable in AssociatedPortables)
                    if (portable.ActualTransmissionQuality > b)
                        b = portable.ActualTransmissionQuality;

                return b;

            }
        }

        private int _RXMux; // 0 = inactive
        /// <summary>
        /// Other slots' CanMuxTo reads this value, which is why the setter announces mux
        /// availability on every slot of the TRX.
        /// </summary>
        public int RXMux
        {
            get
            {
                return _RXMux;
            }
            internal set
            {
                if (_RXMux == value) return;

                _RXMux = value;
                OnPropertyChanged("RXMux");

                // the ListView isn't responding to changes like this so we'll have to force a refresh for all
                foreach (Slot slot in TRX.Slots)
                {
                    slot.OnPropertyChanged("CanMuxToSlot0");
                    slot.OnPropertyChanged("CanMuxToSlot1");
                    slot.OnPropertyChanged("CanMuxToSlot2");
                    slot.OnPropertyChanged("CanMuxToSlot3");
                    slot.OnPropertyChanged("CanDemux");
                }
            }
        }

        public bool CanMuxToSlot0
        {
            get { return CanMuxTo(TRX.Slots[0]); }
        }

        public bool CanMuxToSlot1
        {
            get { return CanMuxTo(TRX.Slots[1]); }
        }

        public bool CanMuxToSlot2
        {
            get { return CanMuxTo(TRX.Slots[2]); }
        }

        public bool CanMuxToSlot3
        {
            get { return CanMuxTo(TRX.Slots[3]); }
        }

        public bool CanDemux
        {
            get { return (Type == SlotType.RX) && (RXMux != 0); }
        }

        /// <summary>
        /// The destination must be another associated or out-of-range RX slot that is not muxed,
        /// and this slot must be an RX slot not already a virtual channel target.
        /// </summary>
        private bool CanMuxTo(Slot destSlot)
        {
            if (destSlot == this) return false; // can't mux to self
            if (destSlot.SyncStatus != SyncStatus.Associated && destSlot.SyncStatus != SyncStatus.OutOfRange) return false; // can only mux to associated (or out of range) slots
            if (destSlot.Type != SlotType.RX) return false; // can only mux to RX
            if (destSlot.RXMux != 0) return false; // can only mux to inactive slots

            if (Type != SlotType.RX) return false; // can't mux from none-RX
            if (RXMux > 0 && RXMux < 5) return false; // can't mux to two different virtual channels simultaneously

            return true;
        }

        /// <summary>
        /// Nothing is sent without associated portables. With several associated, the slot-wide
        /// message is sent first, then the first associated portable is asked too.
        /// </summary>
        public void ShowChannelAssociation()
        {
            List<Portable> p = new List<Portable>();

            foreach (Portable portable in Portables)
                if (portable.SyncStatus == DRARIZO.UI.SyncStatus.Associated) p.Add(portable);

            if (p.Count == 0) return;

            if (p.Count > 1)
            {
                Stack.PrepareSendToSlot(this, MessageID.ShowChannelAssociation /*86*/, new byte[0]);
                Stack.SendAll();
            }

            p[0].ShowChannelAssociation();
        }

        private int _MeteringValue;
        public int MeteringValue
        {
            get
            {
                return _MeteringValue;
            }
            internal set
            {
                if (_MeteringValue == value) return;

                _MeteringValue = value;
                OnPropertyChanged("MeteringValue");
                OnPropertyChanged("MeteringStatus");
            }
        }

        /// <summary>
        /// Thresholds on the raw meter value: up to 83886 is Off, below 1048576 Good, below 5872025
        /// Medium, anything higher Full. Example: 2000000 gives Medium.
        /// </summary>
        public MeteringStatus MeteringStatus
        {
            get
            {
                if (MeteringValue <= 83886) return MeteringStatus.Off;
                if (MeteringValue < 1024 * 1024) return MeteringStatus.Good;
                if (MeteringValue < 5872025) return MeteringStatus.Medium;
                return MeteringStatus.Full;
            }
        }


        /// <summary>
        /// Metering is only read for a TX slot whose first portable is associated; otherwise
        /// nothing is queued.
        /// </summary>
        public void GetMeteringValue()
        {
            if (Type != SlotType.TX) return;
            if (Portables[0].SyncStatus != DRARIZO.UI.SyncStatus.Associated) return; // then there's nothing to be read from TRX

            Stack.PrepareSendToSlot(this, MessageID.GetMeteringValue /*6*/, new byte[0]);
            Stack.SendAll();
        }

        /// <summary>
        /// The payload carries this slot's number followed by the fixed byte 0xCC.
        /// </summary>
        public void Link()
        {
            Stack.PrepareSendToSlot(this, MessageID.SyncRequest /*52*/, new byte[] { (byte)Nr, 0xCC });
            Stack.SendAll();
        }

        /// <summary>
        /// Each portable queues its own deassociation and sync check; setting Type to Undef then
        /// marks all portables Deassociated locally before any reply.
        /// </summary>
        public void Unlink()
        {
            foreach (Portable portable in Portables)
                portable.Unlink();

            Type = SlotType.Undef;
        }

        /// <summary>
        /// RXMux 0 means nothing to undo. For values outside 1 to 4, each slot of the TRX whose
        /// RXMux equals this slot's Nr is demuxed in turn.
        /// </summary>
        public void Demux()
        {
            if (RXMux == 0) return;

            if (RXMux > 0 && RXMux < 5) // 1 - 4, this slot is a dest for a virtual channel mux
            {
                Stack.PrepareSendToSlot(TRX, 5, MessageID.DemuxAudioSlot /*154*/, new byte[]{ (byte)Nr });
                Stack.SendAll();
            }
            else // we must query the slot this is muxed to and demux all slots muxed to this particular slot
            {
                foreach (Slot slot in TRX.Slots)
                    if (slot.RXMux == Nr)
                        slot.Demux();
            }
        }

        /// <summary>
        /// The payload is this slot's number, then the destination slot number, each cast to a
        /// byte.
        /// </summary>
        public void MuxTo(int destSlotNr)
        {
            Stack.PrepareSendToSlot(TRX, 5, MessageID.MuxAudioSlots /*153*/, new byte[] { (byte)Nr, (byte)destSlotNr });
            Stack.SendAll();
        }

        /// <summary>
        /// Only TX slots accept gain. With phantom power the value is raised to 12, and any value
        /// is capped at 72: 6 with phantom on sends 12, and 90 sends 72.
        /// </summary>
        public void SetGain(int newValue)
        {
            if (Type != SlotType.TX) return;

            if (PhantomPowerState && newValue < 12) newValue = 12; // SafeGain
            if (newValue > 72) newValue = 72;

            Stack.PrepareSendToUnit(Portables[0], MessageID.SetGain /*20*/, new byte[] { (byte)newValue });
            Stack.SendAll();
        }

        private static TraceSource Tracer = new TraceSource("TRX");

        /// <summary>
        /// Internal so that Portable and other slots can announce this slot's derived properties
        /// again.
        /// </summary>
        internal virtual void OnPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
