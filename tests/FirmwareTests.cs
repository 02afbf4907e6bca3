/*
 * Drives a TRX firmware download step by step against a stack from Unit.NewStack.
 * StartFirmwareDownload sends the first frame, Unit.Sent reads each frame back, and a response
 * from Acknowledge is dispatched before SendFirmwareFragment is called for the next frame. A DSP
 * download goes from Downloading through Flashing to Finished, while WLAN and SCU downloads finish
 * without flashing.
 */
using System;
using System.Linq;
using DRARIZO.UI;
using Xunit;

namespace DRARIZO.Tests
{
    /// <summary>
    /// The TRX firmware download, driven as FirmwareUpdate.DownloadFWToTRX drives it.
    /// </summary>
    public class FirmwareTests
    {
        static byte[] Acknowledge(Frame fragment)
        {
            // Echoes the fragment's first two payload bytes, its little-endian fragment number.
            return Unit.Reply(0, 0, 0, MessageID.DownloadFirmwareResponse, fragment.Payload[0], fragment.Payload[1]);
        }

        [Fact]
        public void DSP_GoesInFragmentsOf100_ThenFlashes()
        {
            var stack = Unit.NewStack();
            var trx = stack.TRX[0];
            // 250 bytes in fragments of 100 make three frames, numbered 0, 1 and -1 for the last,
            // with lengths 100, 100 and 50. Each payload is a 4-byte header followed by the data.
            var firmware = Enumerable.Range(0, 250).Select((i) => (byte)i).ToArray();

            var state = trx.StartFirmwareDownload(firmware, FirmwareDestination.DSP);
            var fragments = new[] { Unit.Sent(1).Single() };
            // Each pass acknowledges the last frame sent and then asks for the next. Once the
            // state leaves Downloading, the last frame sent is the flash request.
            while (state == FirmwareDownloadState.Downloading)
            {
                stack.DispatchMessage(Acknowledge(fragments.Last()));
                state = trx.SendFirmwareFragment();
                fragments = fragments.Concat(Unit.Sent(1)).ToArray();
            }

            Assert.Equal(FirmwareDownloadState.Flashing, state);
            Assert.Equal(MessageID.DSPFirmwareWritetoFlash, fragments.Last().Id);
            var data = fragments.Take(3).ToArray();
            Assert.All(data, (f) => Assert.Equal((MessageID.DownloadFirmware, 1, 5), (f.Id, f.SubUnit, f.Slot)));
            Assert.Equal(new short[] { 0, 1, -1 }, data.Select((f) => BitConverter.ToInt16(f.Payload, 0)));
            Assert.Equal(new short[] { 100, 100, 50 }, data.Select((f) => BitConverter.ToInt16(f.Payload, 2)));
            Assert.Equal(firmware, data.SelectMany((f) => f.Payload.Skip(4)));

            // Until DSPFirmwareWriteComplete arrives, the state stays Flashing.
            Assert.Equal(FirmwareDownloadState.Flashing, trx.SendFirmwareFragment());
            stack.DispatchMessage(Unit.Reply(1, 5, 0, MessageID.DSPFirmwareWriteComplete));
            Assert.Equal(FirmwareDownloadState.Finished, trx.SendFirmwareFragment());
        }

        [Theory]
        [InlineData(FirmwareDestination.WLAN, 1, 0)]
        [InlineData(FirmwareDestination.SCU, 0, 0)]
        public void WLANAndSCU_FinishWithoutFlashing(FirmwareDestination destination, int subUnit, int slot)
        {
            var stack = Unit.NewStack();

            stack.TRX[0].StartFirmwareDownload(new byte[10], destination);
            var f = Unit.Sent(1).Single();
            // A WLAN download goes to sub-unit 1, slot 0. An SCU download goes to sub-unit 0, slot
            // 0, even though it is started on the first TRX.
            Assert.Equal((subUnit, slot), (f.SubUnit, f.Slot));
            stack.DispatchMessage(Acknowledge(f));

            Assert.Equal(FirmwareDownloadState.Finished, stack.TRX[0].SendFirmwareFragment());
        }

        [Fact]
        public void TooManyFailedResends_Cancel_ThenANewDownloadCanStart()
        {
            var stack = Unit.NewStack();
            var trx = stack.TRX[0];
            Assert.Throws<Exception>(() => stack.TRX[1].StartFirmwareDownload(new byte[10], FirmwareDestination.DSP));

            trx.StartFirmwareDownload(new byte[10], FirmwareDestination.DSP);
            // With no acknowledgement, the first five calls still return Downloading, and the
            // sixth cancels with OperationCanceledException.
            for (int i = 0; i < 5; i++) Assert.Equal(FirmwareDownloadState.Downloading, trx.SendFirmwareFragment());
            Assert.Throws<OperationCanceledException>(() => trx.SendFirmwareFragment());

            // After the cancellation a new download can start, and while it runs a second start
            // throws.
            trx.StartFirmwareDownload(new byte[10], FirmwareDestination.DSP);
            Assert.Equal(FirmwareDownloadState.Downloading, trx.SendFirmwareFragment());
            Assert.Throws<Exception>(() => trx.StartFirmwareDownload(new byte[10], FirmwareDestination.DSP));
        }
    }
}
