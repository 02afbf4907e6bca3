/*
 * Drives Slot and Portable through a stack from Unit.NewStack. Unit.Slot gives a slot its type,
 * and its trailing arguments pick the portables treated as associated. Unit.Sent yields the frames
 * that method calls sent, for AssertFrame to check. Other tests dispatch frames from Unit.Reply
 * and Unit.Sync and read the derived properties. Unit numbers here follow 20 * portable index +
 * (sub-unit - 1) * 4 + slot, so portable 1 of sub-unit 1, slot 2 is 22, and portable 2 of sub-unit
 * 2, slot 4 is 48.
 */
using System.Linq;
using DRARIZO.UI;
using Xunit;

namespace DRARIZO.Tests
{
    /// <summary>
    /// What SlotCtrl's menus do, through Slot and Portable, and the rules they rest on.
    /// </summary>
    public class SlotTests
    {
        static void AssertFrame(Frame f, MessageID id, int subUnit, int slot, int unit, params byte[] payload)
        {
            // Comparing the four values as one tuple reports all of them on a mismatch. The
            // payload must match exactly, so passing no bytes demands an empty payload.
            Assert.Equal((id, subUnit, slot, unit), (f.Id, f.SubUnit, f.Slot, f.Unit));
            Assert.Equal(payload, f.Payload);
        }

        [Fact]
        public void LinkAndUnlink()
        {
            var stack = Unit.NewStack();
            var slot = Unit.Slot(stack, 1, 2, SlotType.TX, 0);

            slot.Link();
            var f = Unit.Sent(1).Single();
            AssertFrame(f, MessageID.SyncRequest, 1, 2, 0, 2, 0xCC);
            // Type is the frame's type field. The link and mux frames carry 10 and the demux frame
            // carries 9.
            Assert.Equal(10, f.Type);

            slot.Unlink();
            // Unlink goes over all three portables of slot 2, units 2, 22 and 42, sending
            // DeassociationRequest and then GetSyncStatus to each, six frames in all.
            var sent = Unit.Sent(6);
            Assert.Equal(new[] { 2, 2, 22, 22, 42, 42 }, sent.Select((s) => s.Unit));
            Assert.All(sent.Where((s, i) => i % 2 == 0), (s) => AssertFrame(s, MessageID.DeassociationRequest, 1, 2, s.Unit));
            Assert.All(sent.Where((s, i) => i % 2 == 1), (s) => AssertFrame(s, MessageID.GetSyncStatus, 1, 2, s.Unit));
            Assert.Equal(SlotType.Undef, slot.Type);
            Assert.Equal(SyncStatus.NotAssociated, slot.SyncStatus);
        }

        /// <summary>
        /// For a TX slot the mute request goes to slot 1 with unit 0, and for an RX slot to unit 1
        /// with slot 0. Unmute goes to the unit in both cases.
        /// </summary>
        [Theory]
        [InlineData(SlotType.TX, 1, 0)]
        [InlineData(SlotType.RX, 0, 1)]
        public void MuteGoesToATXSlotOrToTheUnit_UnmuteAlwaysToTheUnit(SlotType type, int slot, int unit)
        {
            var stack = Unit.NewStack();
            var portable = Unit.Slot(stack, 1, 1, type, 0).Portables[0];

            portable.Mute();
            AssertFrame(Unit.Sent(1).Single(), MessageID.MuteRequest, 1, slot, unit);

            portable.Unmute();
            AssertFrame(Unit.Sent(1).Single(), MessageID.UnmuteRequest, 1, 0, 1);
        }

        [Fact]
        public void SlotMuted_IsUnmutedWhileAnyAssociatedPortableIs()
        {
            var stack = Unit.NewStack();
            var slot = Unit.Slot(stack, 1, 3, SlotType.RX);
            Assert.Null(slot.Muted);

            // With portables 3 and 23 associated, one muted and one unmuted report gives Unmuted,
            // and once both report muted the slot is Muted.
            Unit.Slot(stack, 1, 3, SlotType.RX, 0, 1);
            stack.DispatchMessage(Unit.Reply(1, 3, 3, MessageID.MuteStatusIndication, 1));
            stack.DispatchMessage(Unit.Reply(1, 3, 23, MessageID.MuteStatusIndication, 0));
            Assert.Equal(MuteStatus.Unmuted, slot.Muted);

            stack.DispatchMessage(Unit.Reply(1, 3, 23, MessageID.MuteStatusIndication, 1));
            Assert.Equal(MuteStatus.Muted, slot.Muted);
        }

        /// <summary>
        /// A requested gain of 90 goes out as 72. After a phantom power report, 5 goes out as 12.
        /// On an RX slot nothing is sent, which the value -1 marks.
        /// </summary>
        [Theory]
        [InlineData(SlotType.TX, false, 90, 72)]
        [InlineData(SlotType.TX, true, 5, 12)]
        [InlineData(SlotType.RX, false, 30, -1)]
        public void SetGain_ClampsAt72_LiftsTo12WithPhantomPower_OnlyOnTX(SlotType type, bool phantom, int value, int sent)
        {
            var stack = Unit.NewStack();
            var slot = Unit.Slot(stack, 1, 1, type, 0);
            if (phantom) stack.DispatchMessage(Unit.Reply(1, 1, 1, MessageID.PhantomPowerStatusIndication, 1));
            // Drains the frames sent during setup, so the check below sees only the SetGain frame.
            Unit.Sent();

            slot.SetGain(value);

            var frames = Unit.Sent(sent < 0 ? 0 : 1);
            if (sent < 0) Assert.Empty(frames);
            else AssertFrame(frames.Single(), MessageID.SetGain, 1, 0, 1, (byte)sent);
        }

        [Fact]
        public void MuteGuard_SetAndRelease()
        {
            var stack = Unit.NewStack();
            var slot = Unit.Slot(stack, 2, 4, SlotType.TX, 0, 2);

            // Guard requests go to unit 48 with slot 0, not to the slot.
            slot.Portables[2].SetMuteGuard();
            AssertFrame(Unit.Sent(1).Single(), MessageID.SetMuteButtonGuard, 2, 0, 48);
            slot.Portables[2].ReleaseMuteGuard();
            AssertFrame(Unit.Sent(1).Single(), MessageID.ReleaseMuteButtonGuard, 2, 0, 48);

            // The slot guards only while every associated portable does.
            stack.DispatchMessage(Unit.Reply(2, 4, 48, MessageID.MuteButtonGuardIndication, 1));
            // Units 8 and 48 are portables 0 and 2, and with only 48 reported the slot is not yet
            // guarded.
            Assert.False(slot.MuteGuard);
            stack.DispatchMessage(Unit.Reply(2, 4, 8, MessageID.MuteButtonGuardIndication, 1));
            Assert.True(slot.MuteGuard);
        }

        [Fact]
        public void ShowChannelAssociation_NothingWithoutAssociation_SlotAndFirstPortableWithTwo()
        {
            var stack = Unit.NewStack();
            var slot = Unit.Slot(stack, 1, 2, SlotType.RX);

            slot.ShowChannelAssociation();
            Assert.Empty(Unit.Sent());

            // With portables 1 and 2 associated, frames go to the slot and then to unit 22,
            // portable 1, the first associated one. Portable 2 gets none.
            Unit.Slot(stack, 1, 2, SlotType.RX, 1, 2);
            slot.ShowChannelAssociation();
            var sent = Unit.Sent(2);
            Assert.Equal(2, sent.Count);
            AssertFrame(sent[0], MessageID.ShowChannelAssociation, 1, 2, 0);
            AssertFrame(sent[1], MessageID.ShowChannelAssociation, 1, 0, 22);
        }

        [Fact]
        public void SetTempOffset_ToAPortableAndToATRX_AsLittleEndianShort()
        {
            var stack = Unit.NewStack();

            stack.TRX[0].Slots[0].Portables[1].SetTempOffset(-2);
            // -2 as a little-endian short is FE FF. 300 is 0x012C, sent low byte first as 2C 01.
            AssertFrame(Unit.Sent(1).Single(), MessageID.SetTemperatureOffset, 1, 0, 21, 0xFE, 0xFF);

            stack.TRX[1].SetTempOffset(300);
            AssertFrame(Unit.Sent(1).Single(), MessageID.SetTemperatureOffset, 2, 0, 0, 0x2C, 0x01);
        }

        /// <summary>
        /// The actual battery level always goes to the unit. The actual quality goes to the unit on
        /// RX and to the slot on TX.
        /// </summary>
        [Theory]
        [InlineData(SlotType.RX, 0, 1)]
        [InlineData(SlotType.TX, 1, 0)]
        public void ActualBatteryAndQuality_AreAskedOfTheUnit_QualityOfATXSlot(SlotType type, int slot, int unit)
        {
            var stack = Unit.NewStack();
            var portable = Unit.Slot(stack, 1, 1, type, 0).Portables[0];

            portable.GetActualBatteryLevel();
            AssertFrame(Unit.Sent(1).Single(), MessageID.GetActualBatteryLevel, 1, 0, 1);
            portable.GetActualTXQuality();
            AssertFrame(Unit.Sent(1).Single(), MessageID.GetActualTxQuality, 1, slot, unit);
        }

        /// <summary>
        /// 175 gives 0 and 176 gives 1, so levels start just above 175; 200 gives 5 and 202 gives
        /// 6.
        /// </summary>
        [Theory]
        [InlineData(175, 0)]
        [InlineData(176, 1)]
        [InlineData(200, 5)]
        [InlineData(202, 6)]
        public void ActualBatteryLevelIndication_Scale(byte raw, int level)
        {
            var stack = Unit.NewStack();
            var portable = Unit.Slot(stack, 1, 1, SlotType.RX, 0).Portables[0];

            stack.DispatchMessage(Unit.Reply(1, 1, 1, MessageID.ActualBatteryLevelIndication, raw));

            Assert.Equal(level, portable.ActualBatteryLevel);
        }

        [Fact]
        public void SlotAggregates_OfBatteryAndQuality()
        {
            var stack = Unit.NewStack();
            var slot = Unit.Slot(stack, 1, 4, SlotType.RX);
            // Before any portable reports, the slot's level is -1.
            Assert.Equal(-1, slot.ActualBatteryLevel);

            Unit.Slot(stack, 1, 4, SlotType.RX, 0, 1);
            stack.DispatchMessage(Unit.Reply(1, 4, 4, MessageID.ActualBatteryLevelIndication, 200));
            stack.DispatchMessage(Unit.Reply(1, 4, 24, MessageID.ActualBatteryLevelIndication, 180));
            stack.DispatchMessage(Unit.Reply(1, 4, 4, MessageID.ActualTxQualityIndication, 30));
            stack.DispatchMessage(Unit.Reply(1, 4, 24, MessageID.ActualTxQualityIndication, 70));
            stack.DispatchMessage(Unit.Reply(1, 4, 4, MessageID.BatteryLevelIndication, (byte)BatteryLevel.Full));
            stack.DispatchMessage(Unit.Reply(1, 4, 24, MessageID.BatteryLevelIndication, (byte)BatteryLevel.Medium));
            stack.DispatchMessage(Unit.Reply(1, 4, 4, MessageID.TransmissionQualityIndication, (byte)TransmissionQuality.Good));
            stack.DispatchMessage(Unit.Reply(1, 4, 24, MessageID.TransmissionQualityIndication, (byte)TransmissionQuality.Bad));

            // With 200 and 180 the slot shows 1, not the 5 that 200 alone gives, so the lower
            // battery wins. Quality 30 and 70 give 70, the higher number. Full with Medium gives
            // Medium, and Good with Bad gives Bad.
            Assert.Equal(1, slot.ActualBatteryLevel);
            Assert.Equal(70, slot.ActualTransmissionQuality);
            Assert.Equal(BatteryLevel.Medium, slot.BatteryLevel);
            Assert.Equal(TransmissionQuality.Bad, slot.TransmissionQuality);
        }

        [Fact]
        public void MuxAndDemux()
        {
            var stack = Unit.NewStack();
            var slots = stack.TRX[0].Slots;
            Unit.Slot(stack, 1, 1, SlotType.RX, 0);
            Unit.Slot(stack, 1, 2, SlotType.TX, 0);
            Unit.Slot(stack, 1, 3, SlotType.RX, 0);
            Unit.Slot(stack, 1, 4, SlotType.RX);

            // only to another associated, unmuxed RX slot
            Assert.Equal(new[] { false, false, true, false },
                         new[] { slots[0].CanMuxToSlot0, slots[0].CanMuxToSlot1, slots[0].CanMuxToSlot2, slots[0].CanMuxToSlot3 });
            Assert.False(slots[1].CanMuxToSlot2);

            slots[0].MuxTo(3);
            var f = Unit.Sent(1).Single();
            // Mux requests go to slot 5 of the sub-unit, with the source slot and then the
            // destination slot as payload.
            AssertFrame(f, MessageID.MuxAudioSlots, 1, 5, 0, 1, 3);
            Assert.Equal(10, f.Type);

            // The status holds one byte a slot. Byte 3 is 1, which slot 3 takes as its source
            // (RXMux 1). Slot 1, now muxed, can no longer mux to slot 3, and slot 3 can be
            // demuxed.
            stack.DispatchMessage(Unit.Reply(1, 5, 0, MessageID.AudioMuxStatusIndication, 5, 0, 1, 0));
            Assert.Equal(1, slots[2].RXMux);
            Assert.False(slots[0].CanMuxToSlot2);
            Assert.True(slots[2].CanDemux);

            // The source demuxes every slot muxed to it.
            slots[0].Demux();
            f = Unit.Sent(1).Single();
            // Demuxing from the source sends its destination, 3, as the payload.
            AssertFrame(f, MessageID.DemuxAudioSlot, 1, 5, 0, 3);
            Assert.Equal(9, f.Type);
        }

        [Fact]
        public void SetWlanChannel()
        {
            var stack = Unit.NewStack();

            stack.TRX[1].SetWlanChannel(48);

            // The channel goes to the sub-unit itself, and like the SyncRequest above the payload
            // is filled out with 0xCC bytes.
            AssertFrame(Unit.Sent(1).Single(), MessageID.SetWirelessChannel, 2, 0, 0, 48, 0xCC, 0xCC);
        }

        [Fact]
        public void QueryMeteringValue_AsksOneSlotACall_OnlyTXWithTheFirstPortableAssociated()
        {
            var stack = Unit.NewStack();
            stack.IsConnected = true;
            Unit.Slot(stack, 1, 2, SlotType.TX, 0);
            Unit.Slot(stack, 1, 3, SlotType.TX, 1);
            Unit.Slot(stack, 1, 4, SlotType.RX, 0);
            Unit.Slot(stack, 2, 1, SlotType.TX, 0);

            // Eight calls visit the eight slots once, one slot a call. Only (1,2) and (2,1), TX
            // slots with portable 0 associated, send a frame. Slot (1,3) is TX but has only
            // portable 1 associated, and (1,4) is RX.
            for (int i = 0; i < 8; i++) stack.QueryMeteringValue();
            var sent = Unit.Sent(2);
            Assert.Equal(new[] { (1, 2), (2, 1) }, sent.Select((f) => (f.SubUnit, f.Slot)));
            Assert.All(sent, (f) => AssertFrame(f, MessageID.GetMeteringValue, f.SubUnit, f.Slot, 0));

            // Of two more calls, one reaches slot (1,2) again and the other a slot that sends
            // nothing.
            stack.QueryMeteringValue();
            stack.QueryMeteringValue();
            AssertFrame(Unit.Sent(1).Single(), MessageID.GetMeteringValue, 1, 2, 0);
        }

        [Theory]
        [InlineData(83886, MeteringStatus.Off)]
        [InlineData(83887, MeteringStatus.Good)]
        [InlineData(1048576, MeteringStatus.Medium)]
        [InlineData(5872025, MeteringStatus.Full)]
        public void MeteringIndication_Bands(int value, MeteringStatus status)
        {
            var stack = Unit.NewStack();
            var slot = Unit.Slot(stack, 1, 1, SlotType.TX, 0);

            // The value goes as three bytes, low first: 83887 = 0x0147AF becomes AF 47 01. 83886
            // and 83887 mark the edge between Off and Good.
            stack.DispatchMessage(Unit.Reply(1, 1, 0, MessageID.MeteringIndication, (byte)value, (byte)(value >> 8), (byte)(value >> 16)));

            Assert.Equal(value, slot.MeteringValue);
            Assert.Equal(status, slot.MeteringStatus);
        }

        /// <summary>
        /// Association of a TX portable brings six queries and of an RX portable four, without gain
        /// and phantom power. The third query, transmission quality, goes to the slot on TX and to
        /// the unit on RX.
        /// </summary>
        [Theory]
        [InlineData(SlotType.TX, new[] { MessageID.GetBatteryLevel, MessageID.GetMuteStatus, MessageID.GetTransmissionQuality, MessageID.GetMuteButtonGuardStatus, MessageID.GetGainStatus, MessageID.GetPhantomPowerStatus })]
        [InlineData(SlotType.RX, new[] { MessageID.GetBatteryLevel, MessageID.GetMuteStatus, MessageID.GetTransmissionQuality, MessageID.GetMuteButtonGuardStatus })]
        public void Portable_AssociatedTakesTheSlotsTypeAndQueries(SlotType type, MessageID[] queries)
        {
            var stack = Unit.NewStack();
            var portable = Unit.Slot(stack, 1, 1, type).Portables[0];

            stack.DispatchMessage(Unit.Sync(1, 1, 1, SyncStatus.Associated));

            Assert.Equal(type, portable.Type);
            var sent = Unit.Sent(queries.Length);
            Assert.Equal(queries, sent.Select((f) => f.Id));
            // The level goes to a TX portable's slot, to an RX portable itself.
            var level = sent[2];
            Assert.Equal(type == SlotType.TX ? (1, 0) : (0, 1), (level.Slot, level.Unit));
        }

        [Fact]
        public void Portable_NotAssociatedResetsItsStateAndType()
        {
            var stack = Unit.NewStack();
            var portable = Unit.Slot(stack, 1, 1, SlotType.RX, 0).Portables[0];
            // Mute, battery and guard states are set first, so the checks show the sync report
            // clears each of them. The status read back is Deassociated, not the NotAssociated
            // that was sent.
            stack.DispatchMessage(Unit.Reply(1, 1, 1, MessageID.MuteStatusIndication, 1));
            stack.DispatchMessage(Unit.Reply(1, 1, 1, MessageID.BatteryLevelIndication, (byte)BatteryLevel.Full));
            stack.DispatchMessage(Unit.Reply(1, 1, 1, MessageID.MuteButtonGuardIndication, 1));

            stack.DispatchMessage(Unit.Sync(1, 1, 1, SyncStatus.NotAssociated));

            Assert.Equal(SlotType.Undef, portable.Type);
            Assert.Equal(SyncStatus.Deassociated, portable.SyncStatus);
            Assert.Null(portable.Muted);
            Assert.Equal(BatteryLevel.Undef, portable.BatteryLevel);
            Assert.False(portable.MuteGuard);
        }
    }
}
