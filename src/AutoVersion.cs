/*
 * Builds a yymmdd version number from the build time stamped in the calling assembly's file. It
 * reads the header position at offset 60, finds the linker timestamp 8 bytes into that header, and
 * turns those seconds since 1970 into a date shifted by the whole hours of the local UTC offset.
 */
using System;
using System.IO;

class AutoVersion
{
    public static UInt32 GetVersion()
    {
        String filePath = System.Reflection.Assembly.GetCallingAssembly().Location;
        const int c_PeHeaderOffset = 60;
        const int c_LinkerTimestampOffset = 8;
        byte[] b = new byte[2048];
        System.IO.Stream s = null;

        try
        {
            s = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            s.Read(b, 0, 2048);
        }
        finally
        {
            if (s != null)
            {
                s.Close();
            }
        }
        int i = System.BitConverter.ToInt32(b, c_PeHeaderOffset);
        int secondsSince1970 = System.BitConverter.ToInt32(b, i + c_LinkerTimestampOffset);
        DateTime d = new System.DateTime(1970, 1, 1, 0, 0, 0);
        d = d.AddSeconds(secondsSince1970);
        d = d.AddHours(TimeZone.CurrentTimeZone.GetUtcOffset(d).Hours);
        // Example: 5 March 2021 gives 21*10000 + 3*100 + 5 = 210305.
        return (UInt32)((d.Year - 2000) * 10000 + d.Month * 100 + d.Day); 
    }
}
