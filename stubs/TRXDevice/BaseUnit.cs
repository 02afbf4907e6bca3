// Stand-in for the base unit (TRX stack): the master and slave sub-units, their slots and
// portables, answering on UDP port 50116 as the program expects (TRXStack, TRX.OnReceive).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DRARIZO.UI;

namespace DRARIZO.Stubs
{
    class BaseUnit
    {
        const int Port = 50116;

        class PortableState
        {
            public int SubUnit, Slot, UnitNr;
            public SyncStatus Sync;
            public bool Muted, Guard, Phantom;
            public BatteryLevel Battery;
            public TransmissionQuality Quality;
            public byte ActualBattery, ActualQuality, DSPMajor, DSPMinor;
        }

        class SlotState
        {
            public int Nr;
            public SlotType Type;
            public byte Gain;
            public PortableState[] Portables;
        }

        class SubUnitState
        {
            public SlotState[] Slots;
            public byte Channel, TxPower, DSPMajor, DSPMinor;
            public int WLANVersion;
            // One byte a slot: the source's number on a destination, 4 + destination on a source.
            public byte[] Mux;
        }

        UdpClient Client;
        SubUnitState[] SubUnits;
        byte Zone;
        int SCUVersion;
        readonly MemoryStream Firmware = new MemoryStream();

        public BaseUnit(IPAddress address)
        {
            Reset();
            Bind(address);
        }

        /// <summary>
        /// The state of a new unit: master slots 1-2 TX and 3-4 RX, slave slots RX, the first
        /// portable of slots 1 and 3 associated.
        /// </summary>
        void Reset()
        {
            Zone = 0;
            SCUVersion = 1203;
            SubUnits = new SubUnitState[2];
            for (int s = 1; s <= 2; s++)
            {
                var sub = new SubUnitState { Channel = (byte)(s == 1 ? 36 : 48), TxPower = 1, DSPMajor = 12, DSPMinor = 1, WLANVersion = 1203, Mux = new byte[4], Slots = new SlotState[4] };
                for (int nr = 1; nr <= 4; nr++)
                {
                    var slot = new SlotState { Nr = nr, Type = s == 1 && nr <= 2 ? SlotType.TX : SlotType.RX, Gain = 30, Portables = new PortableState[3] };
                    for (int i = 0; i < 3; i++)
                    {
                        slot.Portables[i] = new PortableState
                        {
                            SubUnit = s,
                            Slot = nr,
                            // as Slot's constructor numbers them
                            UnitNr = 20 * i + (s - 1) * 4 + nr,
                            Sync = i == 0 && (nr == 1 || nr == 3) ? SyncStatus.Associated : SyncStatus.NotAssociated,
                            Phantom = slot.Type == SlotType.TX && nr == 2,
                            Battery = BatteryLevel.Full,
                            Quality = TransmissionQuality.Good,
                            ActualBattery = (byte)(190 + 4 * i + nr),
                            ActualQuality = (byte)(50 + 10 * i + nr),
                            DSPMajor = 12,
                            DSPMinor = (byte)i
                        };
                    }
                    sub.Slots[nr - 1] = slot;
                }
                SubUnits[s - 1] = sub;
            }
        }

        void Bind(IPAddress address)
        {
            Client = new UdpClient(new IPEndPoint(address, Port));
            Console.WriteLine("Base unit listening at {0}:{1}", address, Port);
        }

        public void Run()
        {
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try
                {
                    data = Client.Receive(ref from);
                }
                catch (SocketException)
                {
                    // Windows reports an earlier reply that found no listener here.
                    continue;
                }

                // Several frames share a datagram: [2..3] is the frame's length less 4.
                for (int i = 0; i + 9 <= data.Length; i += BitConverter.ToInt16(data, i + 2) + 4)
                {
                    int payloadLength = BitConverter.ToInt16(data, i + 4) - 1;
                    var payload = new byte[Math.Max(0, Math.Min(payloadLength, data.Length - i - 9))];
                    Array.Copy(data, i + 9, payload, 0, payload.Length);
                    int subUnit = data[i + 6] >> 4, slot = data[i + 6] & 0x0f, unit = data[i + 7];
                    var id = (MessageID)data[i + 8];
                    Console.WriteLine("<- {0,-30} {1}/{2}/{3} {4}", id, subUnit, slot, unit, BitConverter.ToString(payload));
                    Handle(from, subUnit, slot, unit, id, payload);
                }
            }
        }

        PortableState FindPortable(int unitNr)
        {
            return SubUnits.SelectMany((s) => s.Slots).SelectMany((s) => s.Portables).FirstOrDefault((p) => p.UnitNr == unitNr);
        }

        void Handle(IPEndPoint to, int subUnit, int slotNr, int unit, MessageID id, byte[] payload)
        {
            var trx = subUnit == 1 || subUnit == 2 ? SubUnits[subUnit - 1] : null;
            var slot = trx != null && slotNr >= 1 && slotNr <= 4 ? trx.Slots[slotNr - 1] : null;
            var portable = unit != 0 ? FindPortable(unit) : null;
            // A request to a unit is for that portable, one to a slot for its associated portables.
            var targets = portable != null ? new[] { portable }
                        : slot != null && unit == 0 ? slot.Portables.Where((p) => p.Sync == SyncStatus.Associated).ToArray()
                        : new PortableState[0];

            switch (id)
            {
                case MessageID.ReadyIndication:
                    Send(to, subUnit, 0, 0, MessageID.ReadyConfirmation);
                    break;
                case MessageID.GetZone:
                    Send(to, 0, 0, 0, MessageID.ZoneIndication, Zone);
                    break;
                case MessageID.GetVersion:
                    if (portable != null) Send(to, portable, MessageID.VersionIndication, portable.DSPMinor, portable.DSPMajor);
                    else if (subUnit == 0) Send(to, 0, 0, 0, MessageID.VersionIndication, (byte)SCUVersion, (byte)(SCUVersion >> 8));
                    else if (trx != null && slotNr == 0) Send(to, subUnit, 0, 0, MessageID.VersionIndication, (byte)trx.WLANVersion, (byte)(trx.WLANVersion >> 8));
                    else if (trx != null && slotNr == 5) Send(to, subUnit, 5, 0, MessageID.VersionIndication, trx.DSPMinor, trx.DSPMajor);
                    break;
                case MessageID.GetHMIVersion:
                    if (slotNr == 6) Send(to, subUnit, 6, 0, MessageID.HMIVersionIndication, 0, 1);
                    break;
                case MessageID.GetTxPower:
                    if (trx != null) Send(to, subUnit, 0, 0, MessageID.TxPowerIndication, trx.TxPower);
                    break;
                case MessageID.SetWirelessChannel:
                    if (trx != null) trx.Channel = payload[0];
                    goto case MessageID.GetWirelessChannel;
                case MessageID.GetWirelessChannel:
                    if (trx != null) Send(to, subUnit, 0, 0, MessageID.WirelessChannelIndication, trx.Channel);
                    break;
                case MessageID.GetSlotType:
                    // SCU slots 1-4 are the master's, 5-8 the slave's.
                    if (subUnit == 0 && slotNr >= 1 && slotNr <= 8)
                        Send(to, 0, slotNr, 0, MessageID.SlotTypeIndication, (byte)SubUnits[(slotNr - 1) / 4].Slots[(slotNr - 1) % 4].Type);
                    break;
                case MessageID.GetSyncStatus:
                    if (trx != null && unit >= 61 && unit <= 64)
                    {
                        var s = trx.Slots[unit - 61];
                        SendSync(to, subUnit, s.Nr, unit, s.Portables.Any((p) => p.Sync == SyncStatus.Associated) ? SyncStatus.Associated : SyncStatus.NotAssociated);
                    }
                    else if (portable != null) SendSync(to, portable.SubUnit, portable.Slot, portable.UnitNr, portable.Sync);
                    break;
                case MessageID.SyncRequest:
                    if (slot == null) break;
                    // The SCU tells the linked slot's type first (SCU slot 1-8, as GetSlotType answers).
                    Send(to, 0, (subUnit - 1) * 4 + slotNr, 0, MessageID.SlotTypeIndication, (byte)slot.Type);
                    var first = slot.Portables[0];
                    first.Sync = SyncStatus.Associated;
                    SendSync(to, first.SubUnit, first.Slot, first.UnitNr, first.Sync);
                    break;
                case MessageID.DeassociationRequest:
                    if (portable == null) break;
                    portable.Sync = SyncStatus.NotAssociated;
                    portable.Muted = portable.Guard = false;
                    SendSync(to, portable.SubUnit, portable.Slot, portable.UnitNr, portable.Sync);
                    break;
                case MessageID.MuteRequest:
                case MessageID.UnmuteRequest:
                    foreach (var p in targets) p.Muted = id == MessageID.MuteRequest;
                    goto case MessageID.GetMuteStatus;
                case MessageID.GetMuteStatus:
                    foreach (var p in targets) Send(to, p, MessageID.MuteStatusIndication, (byte)(p.Muted ? 1 : 0));
                    break;
                case MessageID.SetMuteButtonGuard:
                case MessageID.ReleaseMuteButtonGuard:
                    foreach (var p in targets) p.Guard = id == MessageID.SetMuteButtonGuard;
                    goto case MessageID.GetMuteButtonGuardStatus;
                case MessageID.GetMuteButtonGuardStatus:
                    foreach (var p in targets) Send(to, p, MessageID.MuteButtonGuardIndication, (byte)(p.Guard ? 1 : 0));
                    break;
                case MessageID.SetGain:
                    foreach (var p in targets) SubUnits[p.SubUnit - 1].Slots[p.Slot - 1].Gain = payload[0];
                    goto case MessageID.GetGainStatus;
                case MessageID.GetGainStatus:
                    foreach (var p in targets) Send(to, p, MessageID.GainStatusIndication, SubUnits[p.SubUnit - 1].Slots[p.Slot - 1].Gain);
                    break;
                case MessageID.GetBatteryLevel:
                    foreach (var p in targets) Send(to, p, MessageID.BatteryLevelIndication, (byte)p.Battery);
                    break;
                case MessageID.GetActualBatteryLevel:
                    foreach (var p in targets) Send(to, p, MessageID.ActualBatteryLevelIndication, p.ActualBattery);
                    break;
                case MessageID.GetTransmissionQuality:
                    foreach (var p in targets) Send(to, p, MessageID.TransmissionQualityIndication, (byte)p.Quality);
                    break;
                case MessageID.GetActualTxQuality:
                    foreach (var p in targets) Send(to, p, MessageID.ActualTxQualityIndication, p.ActualQuality);
                    break;
                case MessageID.GetPhantomPowerStatus:
                    foreach (var p in targets) Send(to, p, MessageID.PhantomPowerStatusIndication, (byte)(p.Phantom ? 1 : 0));
                    break;
                case MessageID.GetMeteringValue:
                    if (slot == null) break;
                    // The level follows the slot's gain.
                    int level = slot.Gain * 80000;
                    Send(to, subUnit, slotNr, 0, MessageID.MeteringIndication, (byte)level, (byte)(level >> 8), (byte)(level >> 16));
                    break;
                case MessageID.MuxAudioSlots:
                    if (trx == null || slotNr != 5) break;
                    trx.Mux[payload[1] - 1] = payload[0];
                    trx.Mux[payload[0] - 1] = (byte)(4 + payload[1]);
                    Send(to, subUnit, 5, 0, MessageID.AudioMuxStatusIndication, trx.Mux);
                    break;
                case MessageID.DemuxAudioSlot:
                    if (trx == null || slotNr != 5) break;
                    int source = trx.Mux[payload[0] - 1];
                    trx.Mux[payload[0] - 1] = 0;
                    if (source >= 1 && source <= 4) trx.Mux[source - 1] = 0;
                    Send(to, subUnit, 5, 0, MessageID.AudioMuxStatusIndication, trx.Mux);
                    break;
                case MessageID.DownloadFirmware:
                    short fragmentNr = BitConverter.ToInt16(payload, 0), length = BitConverter.ToInt16(payload, 2);
                    Firmware.Write(payload, 4, length);
                    if (fragmentNr == -1)
                    {
                        Console.WriteLine("Firmware for {0}/{1} received: {2} bytes", subUnit, slotNr, Firmware.Length);
                        Firmware.SetLength(0);
                    }
                    Send(to, subUnit, slotNr, unit, MessageID.DownloadFirmwareResponse, payload[0], payload[1]);
                    break;
                case MessageID.DSPFirmwareWritetoFlash:
                    Send(to, subUnit, slotNr, 0, MessageID.DSPFirmwareWriteComplete);
                    break;
                case MessageID.SetIPAddress:
                    var address = new IPAddress(payload.Take(4).ToArray());
                    try
                    {
                        var client = new UdpClient(new IPEndPoint(address, Port));
                        Client.Close();
                        Client = client;
                        Console.WriteLine("Base unit listening at {0}:{1}", address, Port);
                    }
                    catch (SocketException ex)
                    {
                        Console.WriteLine("{0} is not on this machine ({1}): staying", address, ex.Message);
                    }
                    break;
                case MessageID.RestoreDefaults:
                    Reset();
                    Console.WriteLine("Defaults restored");
                    break;
            }
        }

        void SendSync(IPEndPoint to, int subUnit, int slot, int unit, SyncStatus status)
        {
            // The status stands at [17] of the message.
            var payload = new byte[10];
            payload[9] = (byte)status;
            Send(to, subUnit, slot, unit, MessageID.SyncStatusIndication, payload);
        }

        void Send(IPEndPoint to, PortableState portable, MessageID id, params byte[] payload)
        {
            Send(to, portable.SubUnit, portable.Slot, portable.UnitNr, id, payload);
        }

        /// <summary>
        /// A message as the program reads it, also on a serial port: [1..2] the length less 3,
        /// [3..4] the payload's length + 1, [5] sub-unit and slot (or address), [6] unit, [7] id,
        /// then the payload.
        /// </summary>
        internal static byte[] Message(int subUnitAndSlot, int unit, MessageID id, byte[] payload)
        {
            var data = new byte[8 + payload.Length];
            data[0] = 0x8d;
            BitConverter.GetBytes((short)(data.Length - 3)).CopyTo(data, 1);
            BitConverter.GetBytes((short)(payload.Length + 1)).CopyTo(data, 3);
            data[5] = (byte)subUnitAndSlot;
            data[6] = (byte)unit;
            data[7] = (byte)id;
            payload.CopyTo(data, 8);
            return data;
        }

        /// <summary>
        /// One message a datagram.
        /// </summary>
        void Send(IPEndPoint to, int subUnit, int slot, int unit, MessageID id, params byte[] payload)
        {
            var data = Message(subUnit << 4 | slot, unit, id, payload);
            Client.Send(data, data.Length, to);
            Console.WriteLine("-> {0,-30} {1}/{2}/{3} {4}", id, subUnit, slot, unit, BitConverter.ToString(payload));
        }
    }
}
