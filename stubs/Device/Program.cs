// Stand-in for the receiver, not the receiver: starts Receiver on a pseudo-terminal until stopped.
// dotnet run --project stubs/Device -- PORT [--type EK793] [--firmware 4] [--size 16K] [--password 0] [--button released|pressed]
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Brivetec.FRE.Common.Wire.VersacomTOP;

namespace Brivetec.Stubs.Device
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length % 2 == 0)
            {
                Console.Error.WriteLine("usage: Device PORT [--type EK793] [--firmware 4] [--size 16K] [--password 0] [--button released|pressed]");
                return 2;
            }
            EFREDevice type = EFREDevice.EK793;
            int iFirmware = 4;
            EEPSize size = EEPSize.SIZE_16K;
            int iPassword = 0;
            bool bPressed = false;
            for (int i = 1; i < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--type": type = Enum.Parse<EFREDevice>(args[i + 1]); break;
                    case "--firmware": iFirmware = int.Parse(args[i + 1]); break;
                    case "--size": size = Enum.Parse<EEPSize>("SIZE_" + args[i + 1]); break;
                    case "--password": iPassword = int.Parse(args[i + 1]); break;
                    case "--button": bPressed = args[i + 1] == "pressed"; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }

            Receiver receiver = new Receiver(args[0], type, iFirmware, size, iPassword, bPressed);
            ManualResetEventSlim stop = new ManualResetEventSlim();
            Action<PosixSignalContext> onStop = c => { c.Cancel = true; stop.Set(); };
            using PosixSignalRegistration sigInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, onStop);
            using PosixSignalRegistration sigTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, onStop);
            receiver.Start();
            stop.Wait();
            receiver.Dispose();
            return 0;
        }
    }
}
