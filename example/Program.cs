// Example: dotnet run --project example -- PORT [params.bin]
using System;
using Brivetec.FRE.Common.Wire.VersacomTOP;

public static class Program
{
    public static void Main(string[] args)
    {
        CFREVersacom versacom = new CFREVersacom(args[0]);

        DeviceData data;
        bool bOk = versacom.GetDeviceData(out data);
        Console.WriteLine("GetDeviceData: " + bOk);
        // The fields of data are printed only when the call reports success. Otherwise they are
        // left as the method set them.
        if (bOk)
            Console.WriteLine("  type " + data.DeviceType + ", firmware " + data.FWVersion + ", serial number " + data.SerialNumber + ", clock " + data.CurrentTime);

        uint iSerialNumber;
        bOk = versacom.GetSerialNumber(out iSerialNumber);
        Console.WriteLine("GetSerialNumber: " + bOk + ", " + iSerialNumber);

        DateTime time;
        string sResult;
        bOk = versacom.ReadTime(out time, out sResult);
        Console.WriteLine("ReadTime: " + bOk + ", " + time + ", " + sResult);

        // With a second argument, the whole parameter memory is also read and saved to that file.
        if (args.Length > 1)
        {
            int iMasterPW, iSerial, iCustomer, iManufacturer, iReserved, iAddress;
            bOk = versacom.ReadParams(null, 0, out iMasterPW, out iSerial, out iCustomer, out iManufacturer, out iReserved, out iAddress);
            Console.WriteLine("ReadParams: " + bOk);
            // The && skips SaveParams after a failed read. SaveParams_SavesTheMemoryRead shows
            // that SaveParams returns false while nothing has been read.
            bOk = bOk && versacom.SaveParams(null, args[1], 0);
            Console.WriteLine("SaveParams to " + args[1] + ": " + bOk);
        }
    }
}
