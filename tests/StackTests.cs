/*
 * Tests TRXStack against Unit, which plays the unit on the loopback address, records each frame
 * the program sends and queues received messages until Pump runs them. Most tests begin with
 * Unit.NewStack, because the adapter, responder, queue and record of sent frames are static and
 * shared between tests. A test then drives the stack, through Connect and CheckConnection or by
 * passing hand-built replies to DispatchMessage, and checks the stack's state or the frames from
 * Unit.Sent. Replies only take effect once Pump has run them on the test thread, so Pump comes
 * before asserting on sub-unit state.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using DRARIZO.UI;
using Xunit;

namespace DRARIZO.Tests
{
    /// <summary>
    /// What the stack does: connect, indications, add / remove, IP address, refresh and factory
    /// reset, and CreateMessage's framing.
    /// </summary>
    public class StackTests
    {
        [Fact]
        public void CheckConnection_HandshakesThenEachSubUnitsFirstPacketQueriesIt()
        {
            var stack = Unit.NewStack();

            // each try that gets no answer in time sends one ready indication
            int tries = Unit.Connect(stack);
            Assert.True(stack.IsConnected);

            Unit.Pump(() => stack.TRX[0].IsConnected && stack.TRX[1].IsConnected);
            Assert.True(stack.TRX[0].IsConnected && stack.TRX[1].IsConnected);

            // Each try sends one ready indication and only the last is answered, so skipping tries
            // - 1 frames starts the list at the answered one: with 3 tries, two unanswered
            // indications are dropped.
            var sent = Unit.Sent(32 + tries).Skip(tries - 1).ToList();
            // The stack is queried for zone and version, and then each sub-unit gets its own ready
            // indication.
            Assert.Equal(new[] { MessageID.ReadyIndication, MessageID.GetZone, MessageID.GetVersion, MessageID.ReadyIndication, MessageID.ReadyIndication },
                         sent.Take(5).Select((f) => f.Id));
            Assert.Equal(new[] { 0, 0, 0, 1, 2 }, sent.Take(5).Select((f) => f.SubUnit));
            // QueryAllInformation: the master asks SCU slots 1-4 for their type, the slave 5-8.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7, 8 }, sent.Where((f) => f.Id == MessageID.GetSlotType).Select((f) => f.Slot));
            Assert.Contains(sent, (f) => f.SubUnit == 2 && f.Slot == 6 && f.Id == MessageID.GetHMIVersion);
            // The sync-status queries go to units 61 to 64, in that order, twice.
            Assert.Equal(new[] { 61, 62, 63, 64, 61, 62, 63, 64 }, sent.Where((f) => f.Id == MessageID.GetSyncStatus).Select((f) => f.Unit));
            // The battery level is asked once of each sub-unit.
            Assert.Equal(new[] { 1, 2 }, sent.Where((f) => f.Id == MessageID.GetActualBatteryLevel).Select((f) => f.SubUnit));
        }

        [Fact]
        public void CheckConnection_GoesOnWhileAReplyWaitsForTheUIThread()
        {
            var stack = Unit.NewStack();

            // as with Dispatcher.Invoke: each reply waits for the UI thread, which is still in
            // CheckConnection, then sends the sub-units' queries while it handles the replies
            Unit.Blocking = true;
            // This thread stands in for the UI thread: with Blocking set, the adapter's dispatcher
            // holds each reply until this thread's Pump has run it, for 3 s at most.
            var ui = new Thread(() =>
                {
                    Unit.Connect(stack);
                    Unit.Pump(() => stack.TRX[0].IsConnected && stack.TRX[1].IsConnected);
                });
            ui.Start();
            try
            {
                // The 2 s join bounds the test if the handshake and the queries never finish.
                Assert.True(ui.Join(2000));
                Assert.True(stack.TRX[0].IsConnected && stack.TRX[1].IsConnected);
            }
            finally
            {
                // Blocking is cleared before pumping, so that later tests are not held, and the
                // pump releases any dispatcher still waiting while the thread ends.
                Unit.Blocking = false;
                Unit.Pump(() => !ui.IsAlive);
            }
        }

        [Fact]
        public void CheckConnection_WithoutReplyWithin500ms_StaysDisconnected()
        {
            var stack = Unit.NewStack();

            // NewStack left no responder, so the ready indication gets no confirmation.
            stack.CheckConnection();

            Assert.False(stack.IsConnected);
            Assert.Equal(MessageID.ReadyIndication, Unit.Sent().Single().Id);
        }

        [Fact]
        public void DispatchMessage_SetsTheReportedValues()
        {
            var stack = Unit.NewStack();

            // A version arrives as a little-endian number that reads as major and two-digit minor:
            // 0x7B,0x00 is 123, or 1.23, and 0xD2,0x04 is 1234, or 12.34.
            stack.DispatchMessage(Unit.Reply(0, 0, 0, MessageID.VersionIndication, 0x7B, 0x00));
            stack.DispatchMessage(Unit.Reply(1, 0, 0, MessageID.VersionIndication, 0xD2, 0x04));
            // Sub-unit n goes to TRX[n - 1]. Here, slot 5 of sub-unit 1 with bytes 3,2 gives DSP
            // version 2.3 on TRX[0].
            stack.DispatchMessage(Unit.Reply(1, 5, 0, MessageID.VersionIndication, 3, 2));
            stack.DispatchMessage(Unit.Reply(2, 6, 0, MessageID.HMIVersionIndication, 1, 4));
            stack.DispatchMessage(Unit.Reply(0, 0, 0, MessageID.ZoneIndication, 2));
            stack.DispatchMessage(Unit.Reply(2, 0, 0, MessageID.WirelessChannelIndication, 48));
            stack.DispatchMessage(Unit.Reply(0, 6, 0, MessageID.SlotTypeIndication, (byte)SlotType.RX));
            // The status byte lies at [17], the tenth byte of the payload that Sync builds.
            stack.DispatchMessage(Unit.Sync(1, 1, 61, SyncStatus.SyncInProgress));
            stack.DispatchMessage(Unit.Sync(2, 2, 26, SyncStatus.Associated));

            Assert.Equal(new Version(1, 23), stack.TRX[0].SCUVersion);
            Assert.Equal(new Version(12, 34), stack.TRX[0].WLANVersion);
            Assert.Equal(new Version(2, 3), stack.TRX[0].DSPVersion);
            Assert.Equal(new Version(4, 1), stack.TRX[1].HMIVersion);
            Assert.Equal("USA", stack.Zone);
            Assert.Equal(48, stack.TRX[1].WLanChannel);
            // SCU slot 6 is the slave's slot 2.
            Assert.Equal(SlotType.RX, stack.TRX[1].Slots[1].Type);
            Assert.True(stack.TRX[0].Slots[0].SyncInProgress);
            Assert.Equal(SyncStatus.Associated, stack.TRX[1].Slots[1].Portables[1].SyncStatus);
        }

        [Theory]
        [InlineData("mode")]
        [InlineData("length")]
        [InlineData("unit")]
        public void DispatchMessage_DropsAnInvalidMessage(string fault)
        {
            var stack = Unit.NewStack();
            // Reply lays out 0x8d, the total length minus 3 at [1..2], the payload length plus 1
            // at [3..4], sub-unit and slot at [5], unit at [6] and id at [7].
            var data = Unit.Reply(1, 1, fault == "unit" ? 5 : 0, MessageID.SlotTypeIndication, (byte)SlotType.TX);
            if (fault == "mode") data[0] = 0x11;
            // One extra byte makes the frame longer than the length at [1..2] says.
            if (fault == "length") Array.Resize(ref data, data.Length + 1);

            stack.DispatchMessage(data);

            // The slot's type is still Undef, which shows that the indication was not applied.
            Assert.Equal(SlotType.Undef, stack.TRX[0].Slots[0].Type);
        }

        [Fact]
        public void AddTRX_KeepsOneStackAnAddress_AndRemoveTRXDropsIt()
        {
            var stack = Unit.NewStack();

            // A fresh IPAddress with the same value finds the existing stack, so no second one is
            // added.
            Assert.Same(stack, Unit.Adapter.AddTRX(IPAddress.Parse("127.0.0.1")));
            Assert.Single(Unit.Adapter.TRXStacks);

            Unit.Adapter.RemoveTRX(stack);
            Assert.Null(Unit.Adapter[Unit.Address]);
        }

        [Fact]
        public void AStackThatCannotBeSentTo_LeavesTheOthersConnecting()
        {
            var stack = Unit.NewStack();
            // an IPv6 address, added in the TRX dialog: the IPv4 socket fails to send there
            var other = Unit.Adapter.AddTRX(IPAddress.IPv6Loopback);
            try
            {
                other.CheckConnection();
                Assert.False(other.IsConnected);

                // The failed send to the other stack has to leave this stack able to connect.
                Unit.Connect(stack);
                Assert.True(stack.IsConnected);
            }
            finally
            {
                // NewStack only removes the stack at Unit.Address, so the other one has to be
                // removed here.
                Unit.Adapter.RemoveTRX(other);
            }
        }

        [Fact]
        public void SetIpAddress_TellsTheOldAddressThenMovesThere()
        {
            var stack = Unit.NewStack();
            stack.IsConnected = true;
            try
            {
                stack.SetIpAddress(IPAddress.Parse("127.0.0.2"));

                var f = Unit.Sent(1).Single();
                Assert.Equal(MessageID.SetIPAddress, f.Id);
                Assert.Equal(new byte[] { 127, 0, 0, 2 }, f.Payload);
                // The stack now sits at the new address and must handshake again.
                Assert.Equal(IPAddress.Parse("127.0.0.2"), stack.Address);
                Assert.False(stack.IsConnected);
            }
            finally
            {
                Unit.Adapter.RemoveTRX(stack);
            }
        }

        [Fact]
        public void Refresh_DropsTheSlotTypes_AndTheNextPacketQueriesAgain()
        {
            var stack = Unit.NewStack();
            var slot = Unit.Slot(stack, 1, 1, SlotType.TX);

            // as SlotCtrl.OnRefreshUI does
            stack.TRX[0].IsConnected = false;
            // Marking the sub-unit disconnected sets the type of the slot that Unit.Slot made TX
            // back to Undef.
            Assert.Equal(SlotType.Undef, slot.Type);

            stack.DispatchMessage(Unit.Reply(1, 0, 0, MessageID.ReadyConfirmation));
            // The confirmation reconnects sub-unit 1, whose first packet sends its 14 queries
            // again.
            Assert.Equal(14, Unit.Sent(14).Count);
        }

        [Fact]
        public void FactoryReset_RestoresDefaultsClearsNames_ThenHandshakesAtTheDefaultAddress()
        {
            // The default address is set to the test unit's own, so that after the reset the stack
            // still talks to it.
            Settings.Default.DefaultIPAddress = "127.0.0.1";
            var stack = Unit.NewStack();
            stack.TRX[1].Slots[3].Name = "Stage";
            stack.IsConnected = true;

            stack.FactoryReset();

            var f = Unit.Sent(1).Single();
            // The reset goes to sub-unit 0, slot 0.
            Assert.Equal((MessageID.RestoreDefaults, 0, 0), (f.Id, f.SubUnit, f.Slot));
            Assert.Equal("", stack.TRX[1].Slots[3].Name);
            Assert.False(stack.IsConnected);

            // as MainWindow's timer does
            stack.CheckConnection();
            Assert.Equal(MessageID.ReadyIndication, Unit.Sent(1).Single().Id);
        }

        [Theory]
        [InlineData(MessageID.GetVersion, 0, 8, 9)]
        [InlineData(MessageID.SetGain, 1, 9, 10)]
        [InlineData(MessageID.SyncRequest, 2, 10, 11)]
        [InlineData(MessageID.MuxAudioSlots, 2, 10, 11)]
        [InlineData(MessageID.DemuxAudioSlot, 1, 9, 10)]
        [InlineData(MessageID.ChannelSwitchAnnouncement, 2, 11, 15)]
        [InlineData(MessageID.DownloadFirmware, 6, 14, 15)]
        public void CreateMessage_FramesLengthsAndTypeByte(MessageID id, int payloadLength, int type, int frameLength)
        {
            // CreateMessage is called without a stack, so no reset or connection is needed.
            var data = TRXStack.CreateMessage(2, 3, 45, id, new byte[payloadLength]);

            // Most frames are 9 bytes plus the payload: SetGain with 1 byte is 10.
            // ChannelSwitchAnnouncement with 2 bytes is 15.
            Assert.Equal(frameLength, data.Length);
            // The type byte is mostly 8 plus the payload length: 8 for GetVersion and 10 for
            // SyncRequest. ChannelSwitchAnnouncement gives 11 and DownloadFirmware gives 14.
            Assert.Equal(new byte[] { 0x8d, (byte)type }, data.Take(2));
            // [2..3] counts from byte 4 to the end of the payload, with 5 header bytes: SetGain
            // gives 6, and Unit.Listen adds 4 to this value to find the next frame.
            Assert.Equal(payloadLength + 5, BitConverter.ToInt16(data, 2));
            // [4..5] counts the id byte plus the payload.
            Assert.Equal(payloadLength + 1, BitConverter.ToInt16(data, 4));
            // Sub-unit 2 and slot 3 share one byte, the high and low nibble, as 0x23.
            Assert.Equal(new byte[] { 0x23, 45, (byte)id }, data.Skip(6).Take(3));
        }
    }
}
