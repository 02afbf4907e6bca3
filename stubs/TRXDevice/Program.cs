// Stand-in for the hardware: the base unit (TRX stack) on UDP, or a portable on a serial port.
// It is no firmware; it keeps a unit's state in memory and answers the program's frames from it.
using System;
using System.Net;

namespace DRARIZO.Stubs
{
    static class Program
    {
        /// <summary>
        /// [address] runs the base unit on address:50116 (default 127.0.0.1);
        /// --portable PORT [TX|RX] [wlan version in hundredths] runs a portable on a serial port.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--portable")
            {
                if (args.Length < 2)
                {
                    Console.Error.WriteLine("usage: TRXDevice --portable PORT [TX|RX] [wlan version in hundredths]");
                    return 2;
                }
                bool tx = args.Length < 3 || args[2].ToUpperInvariant() != "RX";
                int wlan = args.Length > 3 ? int.Parse(args[3]) : 1203;
                new PortableDevice(args[1], tx, wlan).Run();
                return 0;
            }

            new BaseUnit(args.Length > 0 ? IPAddress.Parse(args[0]) : IPAddress.Loopback).Run();
            return 0;
        }
    }
}
