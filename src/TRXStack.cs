/*
 * Keeps a UDP link to one unit made of an SCU and two subunits held in TRX[0] and TRX[1], framing
 * outgoing messages and routing incoming packets to the right subunit. CreateMessage builds each
 * frame, the PrepareSend methods append frames to the shared Data buffer, and SendAll flushes
 * everything queued as one datagram to the current EndPoint, throttled by ThrottleIntervall.
 * CheckConnection is meant to be polled: it runs the ReadyIndication handshake and heartbeat,
 * waiting on DataReceived, which is expected to be signalled from outside this class.
 * DispatchMessage takes each received packet, refreshes the receive timestamp, handles SCU-level
 * replies itself and passes the rest to a subunit's OnReceive.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DRARIZO.UI
{
	public class TRXStack : INotifyPropertyChanged
	{
		public IPAddress Address => EndPoint.Address;

		IPEndPoint EndPoint;
		/// <summary>
		/// Round-robin cursor from 1 to 8 for QueryMeteringValue; 1 to 4 map to TRX[0] slots and 5
		/// to 8 to TRX[1], so 6 selects TRX[1].Slots[1].
		/// </summary>
		int SlotNr = 1;
		public readonly UDPAdapter UdpAdapter;

		/// <summary>
		/// MinValue means no packet since the last reset; DispatchMessage and a successful
		/// handshake set it.
		/// </summary>
		public DateTime _LastPacketReceived = DateTime.MinValue;
		DateTime _LastPacketSend = DateTime.MinValue;

		/// <summary>
		/// Minimum milliseconds between datagrams in SendAll; 0 turns throttling off.
		/// </summary>
		int ThrottleIntervall = 0;

		/// <summary>
		/// After 5000 ms without a packet a heartbeat is sent, and after 7000 ms the link counts as
		/// lost, so one reply to the heartbeat keeps the link up.
		/// </summary>
		readonly int HeartBeatIntervall = 5000;
		readonly int TimeoutIntervall = 7000;
		/// <summary>
		/// Only a completed handshake sets this; while false, CheckConnection treats the link as
		/// down whatever the timestamps say.
		/// </summary>
		bool ConnectedOnce = false;

		/// <summary>
		/// Send buffer shared by every PrepareSend method; DataIndex is the number of bytes queued
		/// and is reset to 0 by SendAll.
		/// </summary>
		byte[] Data = new byte[2048];
		int DataIndex = 0;

		public AutoResetEvent DataReceived = new AutoResetEvent(false);

		public TRXStack(UDPAdapter udpAdapter, IPAddress address, int throttleIntervall)
		{
			TRX = new TRX[2];
			TRX[0] = new TRX(this, 1);
			TRX[1] = new TRX(this, 2);

			UdpAdapter = udpAdapter;
			ThrottleIntervall = throttleIntervall;

			// Every endpoint this class uses has port 50116.
			EndPoint = new IPEndPoint(address, 50116);
		}

		public TRX[] TRX { get; private set; }
		public string Zone { get; private set; }
		string _Name;
		public string Name
		{
			get { return _Name; }
			set
			{
				_Name = value;
				OnPropertyChanged("Name");
			}
		}

		//==============================================================
		public void QueryMeteringValue()
		{
			if (IsConnected == false) return;

			try
			{
				Slot slot;
				if (SlotNr < 5) slot = TRX[0].Slots[SlotNr - 1];
				else slot = TRX[1].Slots[SlotNr - 1 - 4];

				// Only TX slots whose first portable is associated are metered; any exception is
				// swallowed so the cursor below still advances.
				if (slot.Type == SlotType.TX && slot.Portables[0].SyncStatus == SyncStatus.Associated) slot.GetMeteringValue();
			}
			catch { }

			SlotNr++;
			// The wrap after 8 means each slot is visited once every eight calls, whether or not
			// it was metered.
			if (SlotNr == 9) SlotNr = 1;
		}

		bool _IsConnected;
		public bool IsConnected
		{
			get { return _IsConnected; }
			set
			{
				if (_IsConnected != value)
				{
					_IsConnected = value;
					OnPropertyChanged("IsConnected");
				}
			}
		}

		//==============================================================
		protected virtual void OnPropertyChanged(string propName)
		{
			if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propName));
		}
		public event PropertyChangedEventHandler PropertyChanged;

		//==============================================================
		public void FactoryReset()
		{
			// Sent before EndPoint is replaced, so the reset reaches the unit's old address.
			PrepareSendToSCU(0, MessageID.RestoreDefaults);
			SendAll();
			// The unit is then addressed at its default address (setting DefaultIPAddress), and the
			// cleared state below forces a fresh handshake there.
			EndPoint = new IPEndPoint(IPAddress.Parse(Settings.Default.DefaultIPAddress), 50116);
			OnPropertyChanged("Address");

			ConnectedOnce = false;
			IsConnected = false;
			_LastPacketSend = DateTime.MinValue;
			_LastPacketReceived = DateTime.MinValue;

			TRX[0].Slots[0].Name = "";
			TRX[0].Slots[1].Name = "";
			TRX[0].Slots[2].Name = "";
			TRX[0].Slots[3].Name = "";

			TRX[1].Slots[0].Name = "";
			TRX[1].Slots[1].Name = "";
			TRX[1].Slots[2].Name = "";
			TRX[1].Slots[3].Name = "";
		}

		//==============================================================
		public void SetIpAddress(IPAddress address)
		{
			// The address bytes are the payload, four bytes for IPv4.
			var addr = address.GetAddressBytes();
			PrepareSendToSCU(0, MessageID.SetIPAddress, addr);
			SendAll();
			// As in FactoryReset, the command goes to the old address and later traffic to the new
			// one.
			EndPoint = new IPEndPoint(address, 50116);
			OnPropertyChanged("Address");

			IsConnected = false;
			ConnectedOnce = false;
			_LastPacketSend = DateTime.MinValue;
			_LastPacketReceived = DateTime.MinValue;
		}

		//==============================================================
		public void CheckConnection()
		{		
			try
			{
				// Connected needs a past handshake and a packet within 7000 ms; a last packet 6.5
				// s ago still counts.
				bool connected = ConnectedOnce && (DateTime.Now - _LastPacketReceived).TotalMilliseconds < TimeoutIntervall;

				if (!connected)
				{
					IsConnected = false;
					TRX[0].IsConnected = false;
					TRX[1].IsConnected = false;
					_LastPacketReceived = DateTime.MinValue;
					// Clears any earlier signal so only a reply after this ReadyIndication ends
					// the wait.
					DataReceived.Reset();

					Tracer.TraceEvent(TraceEventType.Verbose, 0, "Try to Connect to {0}", EndPoint);

					PrepareSendToSCU(0, MessageID.ReadyIndication);		// SCU ready indication
					SendAll();

					// Blocks the caller up to 500 ms; on timeout nothing changes and the next call
					// retries.
					if (DataReceived.WaitOne(500))
					{
						PrepareSendToSCU(0, MessageID.GetZone);
						SendAll();
						PrepareSendToSCU(0, MessageID.GetVersion);
						SendAll();

						ConnectedOnce = true;
						IsConnected = true;
						// A fresh timestamp keeps the heartbeat below from firing at once.
						_LastPacketReceived = DateTime.Now;

						PrepareSendToTRX(TRX[0], MessageID.ReadyIndication);		// SubUnit1 ready indication
						PrepareSendToTRX(TRX[1], MessageID.ReadyIndication);		// SubUnit2 ready indication
						SendAll();
					}
				}

				if (IsConnected && (DateTime.Now - _LastPacketReceived).TotalMilliseconds > HeartBeatIntervall)
				{
					PrepareSendToSCU(0, MessageID.ReadyIndication);		// SCU ready indication
					SendAll();
				}
			}
			catch
			{
				// Any failure during the check marks the link down; the next call starts a new
				// handshake.
				IsConnected = false;
			}
		}

		//==============================================================
		public void DispatchMessage(byte[] data)
		{
			try
			{
				_LastPacketReceived = DateTime.Now;
				// Received frames lack the byte that CreateMessage writes at index 1, so every
				// field sits one byte earlier: mode 0, lengths 1 to 4, subunit and slot 5, unit 6,
				// id 7, payload from 8.
				var messageId = (MessageID)data[7];

				// Shares this lock with CreateMessage so sent and received trace lines do not
				// interleave.
				lock (typeof(Console))
				{
					if (messageId != MessageID.ReadyConfirmation) Tracer.TraceEvent(TraceEventType.Verbose, 0, "{0:000} {1,-30} <- {2}", (byte)messageId, messageId, GetHexStrings(data));
				}

				var mode = data[0];
				if (mode != 0x85 && mode != 0x8d)
				{
					Tracer.TraceEvent(TraceEventType.Warning, 0, "Invalid Mode {0}", mode.ToString("X"));
					return;
				}

				// Read in the machine's byte order through BitConverter.
				var dataLength = BitConverter.ToInt16(data, 1);
				var payloadLength = BitConverter.ToInt16(data, 3);
				var subUnitAndSlotId = data[5];

				// High nibble is the subunit and low nibble the slot; 0x23 gives subunit 2, slot
				// 3.
				int subUnitNr = (subUnitAndSlotId >> 4);
				int slotNr = (subUnitAndSlotId & 0x0f);

				if (subUnitNr == 1) TRX[0].IsConnected = true;		// SCU receives a packet from the connected subunit => subunit is connected
				if (subUnitNr == 2) TRX[1].IsConnected = true;		// SCU receives a packet from the connected subunit => subunit is connected

				var unitId = data[6];

				if (subUnitNr == 0)
				{
					switch (messageId)
					{
						case MessageID.VersionIndication:
							// Version arrives low byte first: bytes 0x36 0x01 give 310, shown as
							// 3.10.
							int val = data[8] + (data[9] << 8);
							TRX[0].SCUVersion = new Version(val / 100, val % 100);
							TRX[1].SCUVersion = new Version(0, 0);
							return;

						case MessageID.ReadyConfirmation:
							return;

						case MessageID.ZoneIndication:
							switch (data[8])
							{
								case 0x01: Zone = "Japan"; break;
								case 0x00: Zone = "Europe"; break;
								case 0x02: Zone = "USA"; break;
								default: Zone = "Undef"; break;
							}
							return;

						case MessageID.DownloadFirmwareResponse:
							// A firmware download response from the SCU goes to the first subunit
							// unless the slot remap below picks another.
							if (subUnitNr == 0) subUnitNr = 1;
							break;
					}

					// check if SubUnitNr needs to be changed => eg a TXRX is addressing its TX unit
					if (slotNr >= 1 && slotNr <= 4) subUnitNr = 1;
					// SCU slots 5 to 8 belong to the second subunit and are renumbered 1 to 4, so
					// 6 becomes subunit 2, slot 2; slot 0 or above 8 leaves subUnitNr at 0 and the
					// check below drops the packet.
					if (slotNr >  4 && slotNr <= 8) { subUnitNr = 2; slotNr -= 4; }
				}

				if (subUnitNr != 1 && subUnitNr != 2)
				{
					Tracer.TraceEvent(TraceEventType.Warning, 0, "{0,-30} Invalid SubUnit Id {1}", messageId, subUnitNr);
					return;
				}

				var trx = TRX[subUnitNr - 1];

				if (!trx.ValidUnitIds.Contains(unitId))
				{
					Tracer.TraceEvent(TraceEventType.Warning, 0, "{0,-30} Invalid UnitId {1} for SubUnit {2}", messageId, unitId, subUnitNr);
					return;
				}

				// dataLength counts the bytes after the first three, so a 12-byte packet needs
				// dataLength 9.
				if (dataLength + 3 != data.Length)
				{
					Tracer.TraceEvent(TraceEventType.Warning, 0, "{0,-30} Invalid Response Length", messageId);
					return;
				}

				trx.OnReceive(messageId, slotNr, unitId, data);
			}
			catch (Exception ex)
			{
				Tracer.TraceEvent(TraceEventType.Error, 0, "Dispatch Message Error " + ex.Message);
				Tracer.TraceEvent(TraceEventType.Error, 0, ex.StackTrace);
			}
		}

		//==============================================================
		public void PrepareSendToSCU(int slotId, MessageID message, params byte[] payload)
		{
			// SCU messages use subunit 0 and unit 0.
			var data = CreateMessage(0, slotId, 0, message, payload);
			data.CopyTo(Data, DataIndex);
			DataIndex += data.Length;
		}
		public void PrepareSendToTRX(TRX trx, MessageID message, params byte[] payload)
		{
			// Slot 0 addresses the subunit itself rather than one of its slots.
			PrepareSendToSlot(trx, 0, message, payload);
		}
		public void PrepareSendToSlot(Slot slot, MessageID message, params byte[] payload)
		{
			PrepareSendToSlot(slot.TRX, slot.Nr, message, payload);
		}
		public void PrepareSendToSlot(TRX trx, int slotId, MessageID message, params byte[] payload)
		{
			var data = CreateMessage(trx.SubUnitNr, slotId, 0, message, payload);
			data.CopyTo(Data, DataIndex);
			DataIndex += data.Length;
		}
		public void PrepareSendToUnit(int subUnitNr, int slotId, int unitId, MessageID message, params byte[] payload)
		{
			var data = CreateMessage(subUnitNr, slotId, unitId, message, payload);
			data.CopyTo(Data, DataIndex);
			DataIndex += data.Length;
		}
		public void PrepareSendToUnit(Portable portable, MessageID message, params byte[] payload)
		{
			// A portable is addressed by its unit number with slot 0.
			var data = CreateMessage(portable.TRX.SubUnitNr, 0, portable.UnitNr, message, payload);
			data.CopyTo(Data, DataIndex);
			DataIndex += data.Length;
		}
		public void SendAll()
		{
			// With nothing queued nothing is sent, and the throttle timestamp stays unchanged.
			if (DataIndex == 0) return;

			// The first send after a reset is never delayed; otherwise, with a 50 ms interval and
			// 20 ms elapsed, the thread sleeps 30 ms.
			if (ThrottleIntervall > 0 && _LastPacketSend != DateTime.MinValue)
			{
				var span = (int)(DateTime.Now - _LastPacketSend).TotalMilliseconds;
				if (span < ThrottleIntervall) Thread.Sleep(ThrottleIntervall - span);
			}

			UdpAdapter.SendAll(EndPoint, Data, DataIndex);
			DataIndex = 0;
			_LastPacketSend = DateTime.Now;
		}

		//==============================================================
		public static byte[] CreateMessage(int subUnitNr, int slotId, int unit, MessageID message, byte[] payload)
		{
			// Only the low nibble of slotId fits in byte 6 below.
			if (slotId > 16) throw new ArgumentException("subUnitId");

			// A 2-byte payload gives dataLength 3, payloadLength 7 and packetLength 11: nine
			// header bytes plus the payload.
			int dataLength = payload == null ? 1 : payload.Length + 1;
			int payloadLength = dataLength + 4;
			int packetLength = payloadLength + 4;

			var data = new byte[packetLength];
			data[0] = 0x8d;

			switch (message)
			{
				case MessageID.SetGain:
				case MessageID.SetMeteringEnableStatus:
					// Byte 1 depends on the message type, 8 by default; DownloadFirmware uses
					// payload length plus 8, so it needs a payload.
					data[1] = 9;
					break;
				case MessageID.SyncRequest:
					data[1] = 10;
					break;
				case MessageID.MuxAudioSlots:
					data[1] = 10;
					break;
				case MessageID.DemuxAudioSlot:
					data[1] = 9;
					break;
				case MessageID.ChannelSwitchAnnouncement:
					data[1] = 11;
					break;
				case MessageID.DownloadFirmware:
					data[1] = (byte)(payload.Length + 8);
					break;
				default:
					data[1] = 8;
					break;
			}

			// payloadLength goes to bytes 2 and 3 and dataLength to bytes 4 and 5, truncated to
			// short.
			BitConverter.GetBytes((short)payloadLength).CopyTo(data, 2);
			BitConverter.GetBytes((short)dataLength).CopyTo(data, 4);
			// Subunit 2, slot 3 packs to 0x23.
			data[6] = (byte)(((subUnitNr & 0x0f) << 4) | (slotId & 0x0f));
			data[7] = (byte)unit;
			data[8] = (byte)message;

			if (payload != null) payload.CopyTo(data, 9);

			if (message == MessageID.ChannelSwitchAnnouncement)
			{
				// ChannelSwitchAnnouncement gets four trailing zero bytes that the length fields
				// do not count.
				var data2 = new byte[data.Length + 4];
				data.CopyTo(data2, 0);
				data = data2;
			}

			lock (typeof(Console))
			{
				// ReadyIndication is not traced because the handshake and heartbeat send it
				// repeatedly.
				if (message != MessageID.ReadyIndication) Tracer.TraceEvent(TraceEventType.Verbose, 0, "{0:000} {1,-30} -> {2}", (byte)message, message, GetHexStrings(data));
			}

			return data;
		}

		//==========================================================================================
		private static string GetHexStrings(byte[] data)
		{
			// Null gives an empty string; otherwise bytes appear as space-separated two-digit hex,
			// such as "8D 08".
			if (data == null) return "";
			var hex = new string[data.Length];
			for (int i = 0; i < data.Length; i++) hex[i] = data[i].ToString("X2");
			return string.Join(" ", hex);
		}

		private static TraceSource Tracer = new TraceSource("TRX");
	}
}
