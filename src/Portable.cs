/*
 * Mirrors the state of one wireless unit bound to a slot and turns user actions into messages for
 * it. Each state property raises PropertyChanged only on a real change, and the owning Slot
 * listens to those events to recompute its combined values. Every request is queued on the shared
 * TRXStack, addressed either to this unit or to the whole slot, and then flushed with SendAll.
 * Assigning SyncStatus is the central step: becoming Associated adopts the slot's type and starts
 * a round of status queries, while any other state clears the cached readings and, for
 * not-associated states, resets Type.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace DRARIZO.UI
{
    public class Portable : INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so it applies to every portable. When true, each new association also requests
        /// the portable's version.
        /// </summary>
        public static bool DebugView = false;

        /// <summary>
        /// Slot must be non-null, since TRX and Stack are taken from it here, so a portable always
        /// sends through its slot's stack. UnitNr is the address used for unit-directed messages;
        /// Slot computes it from the sub-unit and slot numbers.
        /// </summary>
        public Portable(Slot slot, int unitNr)
        {
            Slot = slot;
            TRX = Slot.TRX;
            Stack = Slot.Stack;
            UnitNr = unitNr;
        }

        public TRXStack Stack { get; private set; }
        public TRX TRX { get; private set; }
        public Slot Slot { get; private set; }
        public int UnitNr { get; private set; }

        /// <summary>
        /// Null means no mute state is known, as after the association is lost.
        /// </summary>
        private MuteStatus? _Muted;
        public MuteStatus? Muted
        {
            get
            {
                return _Muted;
            }
            internal set
            {
                if (_Muted == value) return;

                _Muted = value;
                OnPropertyChanged("Muted");
            }
        }

        private bool _MuteGuard;
        public bool MuteGuard
        {
            get
            {
                return _MuteGuard;
            }
            internal set
            {
                if (_MuteGuard == value) return;

                _MuteGuard = value;
                OnPropertyChanged("MuteGuard");
            }
        }

        private SyncStatus? _SyncStatus;
        public SyncStatus? SyncStatus
        {
            get
            {
                return _SyncStatus;
            }
            internal set
            {
                if (_SyncStatus == value) return;

                _SyncStatus = value;
                OnPropertyChanged("SyncStatus");

                // Order matters: the slot type is adopted first, because _Type then selects where
                // the quality request goes and whether TX info is fetched. The battery level is
                // queried before anything else.
                if (_SyncStatus == DRARIZO.UI.SyncStatus.Associated)
                {
                    // Association has completed, so the slot no longer shows a pending sync.
                    Slot.SyncInProgress = false;

                    // the portable takes over the current type of its slot
                    Type = Slot.Type;
                    
                    Stack.PrepareSendToUnit(this, MessageID.GetBatteryLevel /*2*/, new byte[0]);
                    Stack.SendAll();
                    
                    Stack.PrepareSendToUnit(this, MessageID.GetMuteStatus /*25*/, new byte[0]);
                    Stack.SendAll();

                    // An RX unit is asked for its own quality, while for TX the whole slot is
                    // asked.
                    if (_Type == SlotType.RX)
                    {
                        Stack.PrepareSendToUnit(this, MessageID.GetTransmissionQuality /*8*/, new byte[0]);
                        Stack.SendAll();
                    }
                    else
                    {
                        Stack.PrepareSendToSlot(this.Slot, MessageID.GetTransmissionQuality /*8*/, new byte[0]);
                        Stack.SendAll();
                    }

                    // Get mute guard for both RX & TX
                    Stack.PrepareSendToUnit(this, MessageID.GetMuteButtonGuardStatus /*142*/, new byte[0]);
                    Stack.SendAll();

                    if (_Type == SlotType.TX)
                    {
                        // Set by Slot.Type when the slot became TX before its first portable was
                        // associated; it is cleared after one query, so later reassociations don't
                        // repeat it.
                        if (ForceQueryTXPortableInfo)
                        {
                            Stack.PrepareSendToUnit(this, MessageID.GetGainStatus /*19*/, new byte[0]);
                            Stack.SendAll();

                            Stack.PrepareSendToUnit(this, MessageID.GetPhantomPowerStatus /*87*/, new byte[0]);
                            Stack.SendAll();

                            ForceQueryTXPortableInfo = false;
                        }
                    }
                    if (DebugView)
                    {
                        Stack.PrepareSendToUnit(this, MessageID.GetVersion /*62*/, new byte[0]);
                        Stack.SendAll();
                    }

                    // Exact readings go back to -1 (unknown) so values from an earlier association
                    // are not shown until GetActualBatteryLevel or GetActualTXQuality brings new
                    // ones.
                    ActualBatteryLevel = -1;
                    ActualTransmissionQuality = -1;
                }
                else
                {
                    // Any state other than Associated drops the cached readings.
                    BatteryLevel = DRARIZO.UI.BatteryLevel.Undef;
                    TransmissionQuality = DRARIZO.UI.TransmissionQuality.Undef;
                    Muted = null;
                    MuteGuard = false;
                    ActualTransmissionQuality = -1;
                    ActualBatteryLevel = -1;

                }


                // Setting Type to Undef re-enters this setter with Deassociated, so a portable
                // reported NotAssociated while it still had a type ends up Deassociated; the inner
                // call stops at Type because it is already Undef.
                if (_SyncStatus == DRARIZO.UI.SyncStatus.NotAssociated || _SyncStatus == DRARIZO.UI.SyncStatus.Deassociated)
                {
                    Type = SlotType.Undef;
                    ActualTransmissionQuality = -1;
                    ActualBatteryLevel = -1;
                    MuteGuard = false;
                }
            }
        }

        private BatteryLevel _BatteryLevel;
        public BatteryLevel BatteryLevel
        {
            get
            {
                return _BatteryLevel;
            }
            internal set
            {
                if (_BatteryLevel == value) return;

                _BatteryLevel = value;
                OnPropertyChanged("BatteryLevel");
            }
        }

        /// <summary>
        /// -1 means no exact reading. Slot.ActualBatteryLevel takes the minimum, so one unknown
        /// associated portable makes the slot report -1.
        /// </summary>
        private int _ActualBatteryLevel = -1;
        public int ActualBatteryLevel
        {
            get
            {
                return _ActualBatteryLevel;
            }
            internal set
            {
                if (_ActualBatteryLevel == value) return;

                _ActualBatteryLevel = value;
                OnPropertyChanged("ActualBatteryLevel");
            }
        }

        private TransmissionQuality _TransmissionQuality;
        public TransmissionQuality TransmissionQuality
        {
            get
            {
                return _TransmissionQuality;
            }
            internal set
            {
                if (_TransmissionQuality == value) return;

                _TransmissionQuality = value;
                OnPropertyChanged("TransmissionQuality");
            }
        }

        /// <summary>
        /// -1 means unknown; Slot.ActualTransmissionQuality takes the maximum over associated
        /// portables.
        /// </summary>
        private int _ActualTransmissionQuality = -1;
        public int ActualTransmissionQuality
        {
            get
            {
                return _ActualTransmissionQuality;
            }
            internal set
            {
                if (_ActualTransmissionQuality == value) return;

                _ActualTransmissionQuality = value;
                OnPropertyChanged("ActualTransmissionQuality");
            }
        }

        /// <summary>
        /// Starts at 0.0 until a version is stored; unlike the other state properties, its setter
        /// is public.
        /// </summary>
        private Version _DSPVersion = new Version(0,0);
        public Version DSPVersion
        {
            get
            {
                return _DSPVersion;
            }
            set
            {
                if (_DSPVersion == value) return;

                _DSPVersion = value;
                OnPropertyChanged("DSPVersion");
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
                if (_Type == value) return;

                _Type = value;
                OnPropertyChanged("Type");

                // Losing the type also ends the association locally: SyncStatus becomes
                // Deassociated and the shown status values are cleared before any reply from the
                // unit arrives.
                if (Type == SlotType.Undef)
                {
                    SyncStatus = DRARIZO.UI.SyncStatus.Deassociated;
                    Muted = null;
                    BatteryLevel = DRARIZO.UI.BatteryLevel.Undef;
                    TransmissionQuality = DRARIZO.UI.TransmissionQuality.Undef;
                    PhantomPowerState = false; // better safe than sorry!
                }

                // There could be a TXPortable in the slot still (user changed for example from TX to RX preparation type)
                if (Type == DRARIZO.UI.SlotType.RX)
                    PhantomPowerState = false; // better safe than sorry!

                // Every slot's CanMux and CanDemux values read slot types and sync states derived
                // from portables, so all of them are announced again.
                foreach (Slot slot in TRX.Slots) // to update the user menu properly
                {
                    slot.OnPropertyChanged("CanMuxToSlot0");
                    slot.OnPropertyChanged("CanMuxToSlot1");
                    slot.OnPropertyChanged("CanMuxToSlot2");
                    slot.OnPropertyChanged("CanMuxToSlot3");
                    slot.OnPropertyChanged("CanDemux");
                }
            }
        }

        private bool _PhantomPowerState;
        public bool PhantomPowerState
        {
            get
            {
                return _PhantomPowerState;
            }
            internal set
            {
                if (_PhantomPowerState == value) return;

                // Enabling phantom power first raises the slot gain to at least 12. A null Gain
                // compares as false here, so no gain is sent while it is unknown.
                if (value && Slot.Gain < 12)
                    Slot.SetGain(12);

                _PhantomPowerState = value;
                OnPropertyChanged("PhantomPowerState");
            }
        }

        /// <summary>
        /// Consumed and cleared by the SyncStatus setter on the next association.
        /// </summary>
        public bool ForceQueryTXPortableInfo = false;

        /// <summary>
        /// RX units answer for themselves and a TX slot is asked as a whole; with type Undef no
        /// request is queued before SendAll.
        /// </summary>
        public void GetActualTXQuality()
        {
            if (Type == SlotType.RX)
                Stack.PrepareSendToUnit(this, MessageID.GetActualTxQuality /*140*/, new byte[0]);
            else if (Type == SlotType.TX)
                Stack.PrepareSendToSlot(Slot, MessageID.GetActualTxQuality /*140*/, new byte[0]);
        
            Stack.SendAll();
        }

        public void GetActualBatteryLevel()
        {
            Stack.PrepareSendToUnit(this, MessageID.GetActualBatteryLevel /*145*/, new byte[0]);
            Stack.SendAll();
        }


        /// <summary>
        /// BitConverter writes the short in machine byte order, so on a little-endian host an
        /// offset of 5 goes out as the bytes 05 00.
        /// </summary>
        public void SetTempOffset(short offset)
        {
            byte[] offsetBytes = BitConverter.GetBytes(offset);
            Stack.PrepareSendToUnit(this, MessageID.SetTemperatureOffset /*136*/, offsetBytes);
            Stack.SendAll();
        }

        /// <summary>
        /// Uses the address overload, so the request reaches the unit by sub-unit, slot and unit
        /// number. Both messages are queued before one SendAll, so the sync status query follows
        /// the deassociation.
        /// </summary>
        public void Unlink()
        {
            Stack.PrepareSendToUnit(TRX.SubUnitNr, Slot.Nr, UnitNr, MessageID.DeassociationRequest /*55*/, new byte[0]);

            // perform a check immediately after
            Stack.PrepareSendToUnit(TRX.SubUnitNr, Slot.Nr, UnitNr, MessageID.GetSyncStatus /*35*/, new byte[0]);
            Stack.SendAll();
        }

        /// <summary>
        /// In TX mode the mute goes to the slot, otherwise only to this unit.
        /// </summary>
        public void Mute()
        {
            if (Slot.Type == SlotType.TX)
                Stack.PrepareSendToSlot(Slot, MessageID.MuteRequest /*26*/, new byte[0]);
            else
                Stack.PrepareSendToUnit(this, MessageID.MuteRequest /*26*/, new byte[0]);
            
            Stack.SendAll();
        }

        public void Unmute()
        {
            Stack.PrepareSendToUnit(this, MessageID.UnmuteRequest /*27*/, new byte[0]); // must send to each one
            Stack.SendAll();
        }

        public void SetMuteGuard()
        {
            Stack.PrepareSendToUnit(this, MessageID.SetMuteButtonGuard /*143*/, new byte[0]);
            Stack.SendAll();
        }

        public void ReleaseMuteGuard()
        {
            Stack.PrepareSendToUnit(this, MessageID.ReleaseMuteButtonGuard /*148*/, new byte[0]);
            Stack.SendAll();
        }

        public void ShowChannelAssociation()
        {
            Stack.PrepareSendToUnit(this, MessageID.ShowChannelAssociation /*86*/, new byte[0]);
            Stack.SendAll();
        }

        private static TraceSource Tracer = new TraceSource("TRX");
        
        /// <summary>
        /// Raised for every state change; Slot subscribes to it to refresh its combined values.
        /// </summary>
        protected virtual void OnPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
