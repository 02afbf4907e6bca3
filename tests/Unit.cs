using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DRARIZO.UI;
using Xunit;

// UDPAdapter binds UDP port 50115, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DRARIZO.Tests
{
    /// <summary>
    /// A frame the program sent, as TRXStack.CreateMessage lays it out.
    /// </summary>
    public class Frame
    {
        public byte Type;
        public int SubUnit;
        public int Slot;
        public int Unit;
        public MessageID Id;
        public byte[] Payload;

        public override string ToString()
        {
            return string.Format("{0} {1}/{2}/{3} [{4}]", Id, SubUnit, Slot, Unit, BitConverter.ToString(Payload));
        }
    }

    /// <summary>
    /// The test stands in for the unit on 127.0.0.1:50116, and joins the model as MainWindow does:
    /// one UDPAdapter whose dispatcher queues each received message for the test thread (Pump),
    /// as Dispatcher.BeginInvoke queues it for the UI thread, or waits for it (Blocking).
    /// </summary>
    public static class Unit
    {
        public static readonly IPAddress Address = IPAddress.Loopback;

        static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
        public static readonly UDPAdapter Adapter = new UDPAdapter(0, (method, args) =>
            {
                var done = new ManualResetEventSlim(!Blocking);
                Queue.Add(() => { method.DynamicInvoke(args); done.Set(); });
                done.Wait(3000);
                return null;
            });

        /// <summary>
        /// Set, the dispatcher waits until Pump has run the message, as Dispatcher.Invoke does
        /// (3 s at most, so that a deadlock ends).
        /// </summary>
        public static volatile bool Blocking;

        static readonly UdpClient Client = new UdpClient(new IPEndPoint(Address, 50116));
        static readonly List<Frame> Received = new List<Frame>();

        /// <summary>
        /// Answers a frame the unit receives; null answers nothing.
        /// </summary>
        public static volatile Func<Frame, byte[]> Responder;

        static Unit()
        {
            new Thread(Listen) { IsBackground = true }.Start();
        }

        static void Listen()
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                var data = Client.Receive(ref from);
                // Several frames may share a datagram; each is [2..3] + 4 bytes long.
                for (int i = 0; i < data.Length; i += BitConverter.ToInt16(data, i + 2) + 4)
                {
                    var frame = new Frame
                    {
                        Type = data[i + 1],
                        SubUnit = data[i + 6] >> 4,
                        Slot = data[i + 6] & 0x0f,
                        Unit = data[i + 7],
                        Id = (MessageID)data[i + 8],
                        Payload = data.Skip(i + 9).Take(BitConverter.ToInt16(data, i + 2) - 5).ToArray()
                    };
                    lock (Received) Received.Add(frame);

                    var responder = Responder;
                    var reply = responder == null ? null : responder(frame);
                    if (reply != null) Client.Send(reply, reply.Length, from);
                }
            }
        }

        /// <summary>
        /// A message from the unit, as TRXStack.DispatchMessage reads it.
        /// </summary>
        public static byte[] Reply(int subUnit, int slot, int unit, MessageID id, params byte[] payload)
        {
            var data = new byte[8 + payload.Length];
            data[0] = 0x8d;
            BitConverter.GetBytes((short)(data.Length - 3)).CopyTo(data, 1);
            BitConverter.GetBytes((short)(payload.Length + 1)).CopyTo(data, 3);
            data[5] = (byte)(subUnit << 4 | slot);
            data[6] = (byte)unit;
            data[7] = (byte)id;
            payload.CopyTo(data, 8);
            return data;
        }

        /// <summary>
        /// SyncStatusIndication, with the status at [17].
        /// </summary>
        public static byte[] Sync(int subUnit, int slot, int unit, SyncStatus status)
        {
            var payload = new byte[10];
            payload[9] = (byte)status;
            return Reply(subUnit, slot, unit, MessageID.SyncStatusIndication, payload);
        }

        /// <summary>
        /// A new stack at 127.0.0.1, with nothing left over from the test before.
        /// </summary>
        public static TRXStack NewStack()
        {
            Responder = null;
            Adapter.RemoveTRX(Adapter[Address]);
            Thread.Sleep(50);
            Action stale;
            while (Queue.TryTake(out stale)) { }
            Sent();
            return Adapter.AddTRX(Address);
        }

        /// <summary>
        /// Types a slot and associates the portables of the given indexes, through the
        /// indications the unit sends; the queries these start are dropped.
        /// </summary>
        public static Slot Slot(TRXStack stack, int subUnit, int nr, SlotType type, params int[] portables)
        {
            var slot = stack.TRX[subUnit - 1].Slots[nr - 1];
            stack.DispatchMessage(Reply(subUnit, nr, 0, MessageID.SlotTypeIndication, (byte)type));
            foreach (var i in portables) stack.DispatchMessage(Sync(subUnit, nr, slot.Portables[i].UnitNr, SyncStatus.Associated));
            Sent();
            return slot;
        }

        /// <summary>
        /// Answers each ready indication, and calls CheckConnection as MainWindow's timer does
        /// until the unit answers within the 500 ms, 5 tries at most; returns the tries.
        /// </summary>
        public static int Connect(TRXStack stack)
        {
            Responder = (f) => f.Id == MessageID.ReadyIndication ? Reply(f.SubUnit, 0, 0, MessageID.ReadyConfirmation) : null;
            int tries = 0;
            while (!stack.IsConnected && tries++ < 5) stack.CheckConnection();
            return tries;
        }

        /// <summary>
        /// Runs the queued messages until the condition holds, for 2 s at most.
        /// </summary>
        public static void Pump(Func<bool> until)
        {
            var end = DateTime.Now.AddSeconds(2);
            Action action;
            while (!until() && DateTime.Now < end)
                if (Queue.TryTake(out action, 20)) action();
        }

        /// <summary>
        /// The frames received since the last call, once count have come (2 s at most); with
        /// count 0, what came within 100 ms.
        /// </summary>
        public static List<Frame> Sent(int count = 0)
        {
            var end = DateTime.Now.AddMilliseconds(count == 0 ? 100 : 2000);
            while (DateTime.Now < end)
            {
                lock (Received) if (count > 0 && Received.Count >= count) break;
                Thread.Sleep(5);
            }
            Thread.Sleep(20);
            lock (Received)
            {
                var list = Received.ToList();
                Received.Clear();
                return list;
            }
        }
    }
}
