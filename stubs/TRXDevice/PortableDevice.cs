// Stand-in for a portable on a serial port (115200 8N1), answering the 112-byte frames of
// FirmwareUpdate.PortableStack: device type, versions, firmware fragments and the flash write.
using System;
using System.IO;
using System.IO.Ports;
using DRARIZO.UI;

namespace DRARIZO.Stubs
{
    class PortableDevice
    {
        readonly SerialPort Port;
        readonly bool IsTX;
        readonly int WLANVersion;
        readonly byte DSPMajor = 12, DSPMinor = 0;
        readonly MemoryStream Firmware = new MemoryStream();

        public PortableDevice(string port, bool isTX, int wlanVersion)
        {
            Port = new SerialPort(port, 115200, Parity.None, 8, StopBits.One);
            IsTX = isTX;
            WLANVersion = wlanVersion;
        }

        public void Run()
        {
            Port.Open();
            Console.WriteLine("{0} portable on {1}, WLAN version {2}", IsTX ? "TX" : "RX", Port.PortName, WLANVersion);
            var frame = new byte[112];
            while (true)
            {
                int read = 0;
                while (read < frame.Length) read += Port.Read(frame, read, frame.Length - read);
                if (frame[0] != 0x8d)
                {
                    // out of step: wait for the next frame
                    Port.DiscardInBuffer();
                    continue;
                }

                // [5] the address (5 the DSP, 0 the WLAN part), [7] the id, the payload from [8].
                int address = frame[5] & 0x0f;
                var id = (MessageID)frame[7];
                Console.WriteLine("<- {0,-30} address {1}", id, address);
                switch (id)
                {
                    case MessageID.GetTypeofDevice:
                        Reply(address, MessageID.TypeofDeviceIndication, (byte)(IsTX ? 0x04 : 0x08));
                        break;
                    case MessageID.GetVersion:
                        if (address == 5) Reply(address, MessageID.VersionIndication, DSPMinor, DSPMajor);
                        else Reply(address, MessageID.VersionIndication, (byte)WLANVersion, (byte)(WLANVersion >> 8));
                        break;
                    case MessageID.DownloadFirmware:
                        short fragmentNr = BitConverter.ToInt16(frame, 8), length = BitConverter.ToInt16(frame, 10);
                        Firmware.Write(frame, 12, length);
                        if (fragmentNr == -1)
                        {
                            Console.WriteLine("Firmware for address {0} received: {1} bytes", address, Firmware.Length);
                            Firmware.SetLength(0);
                        }
                        Reply(address, MessageID.DownloadFirmwareResponse, frame[8], frame[9]);
                        break;
                    case MessageID.DSPFirmwareWritetoFlash:
                        Reply(address, MessageID.DSPFirmwareWriteComplete);
                        break;
                }
            }
        }

        void Reply(int address, MessageID id, params byte[] payload)
        {
            var data = BaseUnit.Message(address, 0, id, payload);
            Port.Write(data, 0, data.Length);
            Console.WriteLine("-> {0,-30} {1}", id, BitConverter.ToString(payload));
        }
    }
}
