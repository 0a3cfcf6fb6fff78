// Stand-in for the laser gas tester, the device at the far end of the serial line; it answers as
// shared/device.md says. It opens a pseudo-terminal pair and links the serial end at the path
// given as the first argument, until SIGINT or SIGTERM. The second argument names the records
// file, a record a line: record(1-16) mode units reference value value ...
// Firmware loads are written to mb.bin and hht.bin in the working directory.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

static class DeviceStandIn
{
    [DllImport("libc")] static extern int posix_openpt(int flags);
    [DllImport("libc")] static extern int grantpt(int fd);
    [DllImport("libc")] static extern int unlockpt(int fd);
    [DllImport("libc")] static extern IntPtr ptsname(int fd);
    [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
    [DllImport("libc")] static extern int tcsetattr(int fd, int action, byte[] termios);
    [DllImport("libc")] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
    [DllImport("libc")] static extern IntPtr write(int fd, byte[] buf, IntPtr count);

    const int RecordCount = 16, InfoBlocks = 8;
    static int _master;
    static object _writeLock = new object();
    static byte[] _in = new byte[4096];
    static int _inPos, _inLen;
    // A record: mode, units, reference, then the values; null when empty.
    static float[][] _records = new float[RecordCount][];
    static string _loadFile;
    static int _blocksDue, _blocksIn;

    static int Main(string[] args)
    {
        foreach (string line in File.ReadAllLines(args[1]))
        {
            float[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            if (f.Length > 0)
                _records[(int)f[0] - 1] = f.Skip(1).ToArray();
        }
        _master = posix_openpt(2 | 0x100);  // O_RDWR | O_NOCTTY
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            throw new IOException("no pseudo-terminal");
        string serial = Marshal.PtrToStringAnsi(ptsname(_master));
        // The serial end stays open too, so that the line lives while the program reopens it.
        int slave = Syscall.open(serial, OpenFlags.O_RDWR | OpenFlags.O_NOCTTY);
        byte[] termios = new byte[256];
        tcgetattr(slave, termios);
        cfmakeraw(termios);
        tcsetattr(slave, 0, termios);
        File.Delete(args[0]);
        Syscall.symlink(serial, args[0]);
        Console.WriteLine("linked " + args[0] + " -> " + serial);
        new Thread(Serve) { IsBackground = true }.Start();
        new Thread(() => { while (true) { Thread.Sleep(2000); Send(0xC0, 0x01); } }) { IsBackground = true }.Start();
        UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
        File.Delete(args[0]);
        Console.WriteLine("unlinked " + args[0]);
        return 0;
    }

    static byte Next()
    {
        while (_inPos == _inLen)
        {
            _inLen = (int)read(_master, _in, (IntPtr)_in.Length);
            _inPos = 0;
            if (_inLen < 0)
                _inLen = 0;
        }
        return _in[_inPos++];
    }

    static void Send(byte code, params byte[] data)
    {
        byte[] frame = new byte[data.Length + 5];
        frame[0] = 0xCD;
        frame[1] = code;
        frame[2] = (byte)data.Length;
        frame[3] = (byte)(data.Length >> 8);
        data.CopyTo(frame, 4);
        frame[frame.Length - 1] = (byte)frame.Take(frame.Length - 1).Sum(b => b);
        Write(frame);
    }

    static void Write(byte[] bytes)
    {
        lock (_writeLock)
            write(_master, bytes, (IntPtr)bytes.Length);
    }

    static void Serve()
    {
        while (true)
        {
            if (Next() != 0xCD)
                continue;
            byte code = Next();
            int length = Next();
            length |= Next() << 8;
            if (length > 260)
                continue;
            byte[] data = new byte[length];
            for (int i = 0; i < length; i++)
                data[i] = Next();
            if (Next() != (byte)(0xCD + code + length + (length >> 8) + data.Sum(b => b)))
                continue;
            Write(new byte[] { 0xDA });
            Handle(code, data);
        }
    }

    static void Handle(byte code, byte[] data)
    {
        if (code == 0xC0)
        {
            // The host's check is echoed; the host's echo of the device's own check is not.
            if (data.Length == 1 && data[0] == 0x01)
                return;
            Console.WriteLine("check");
            Send(code, data);
        }
        else if (code == 0xC4 && data.Length >= 3 && data[0] == 0x00 && data[2] < RecordCount)
        {
            Console.WriteLine("preview of record " + data[2]);
            byte[] image = Image(data[2]);
            Send(code, new byte[] { 0x00, 0x01, data[2] }.Concat(image.Take(32)).ToArray());
        }
        else if (code == 0xC4 && data.Length >= 4 && data[0] == 0x01 && data[2] < RecordCount)
        {
            Console.WriteLine("fragment " + data[3] + " of record " + data[2]);
            byte[] image = Image(data[2]);
            if (_records[data[2]] == null || 256 * data[3] >= image.Length)
                Send(code, 0x01, 0x00);
            else
                Send(code, new byte[] { 0x01, 0x01, data[2], data[3] }.Concat(image.Skip(256 * data[3]).Take(256)).ToArray());
        }
        else if (code == 0xC4 && data.Length >= 2 && data[0] == 0x07 && data[1] >= 1 && data[1] <= RecordCount)
        {
            Console.WriteLine("erase record " + data[1]);
            _records[data[1] - 1] = null;
            Send(code, 0x07, 0x01);
        }
        else if (code == 0xC4 && data.Length >= 1 && data[0] == 0x08)
        {
            Console.WriteLine("erase all records");
            _records = new float[RecordCount][];
            Send(code, 0x08, 0x01);
        }
        else if ((code == 0xB1 || code == 0xB2) && data.Length >= 1)
            Bootloader(code, data);
        else
            Console.WriteLine("not handled: " + BitConverter.ToString(new[] { code }.Concat(data).ToArray()));
    }

    /// <summary>
    /// The 12-byte header and the values, padded to whole 256-byte fragments.
    /// </summary>
    static byte[] Image(int rec)
    {
        float[] r = _records[rec];
        if (r == null)
            return new byte[256];
        int count = r.Length - 3;
        byte[] image = new byte[(3 + count + 63) / 64 * 256];
        image[0] = 0xDA;
        BitConverter.GetBytes((ushort)count).CopyTo(image, 1);
        image[3] = (byte)r[0];
        image[4] = (byte)r[1];
        BitConverter.GetBytes(r[2]).CopyTo(image, 5);
        for (int i = 0; i < count; i++)
            BitConverter.GetBytes(r[3 + i]).CopyTo(image, 12 + 4 * i);
        return image;
    }

    static void Bootloader(byte code, byte[] data)
    {
        string target = code == 0xB1 ? "MB" : "HHT";
        if (data[0] == 0x00)
            Console.WriteLine(target + ": bootloader");
        else if (data[0] == 0x02 && data.Length >= 5)
        {
            _loadFile = target.ToLowerInvariant() + ".bin";
            _blocksDue = BitConverter.ToUInt16(data, 1) + BitConverter.ToUInt16(data, 3) + InfoBlocks;
            _blocksIn = 0;
            File.WriteAllBytes(_loadFile, new byte[0]);
            Console.WriteLine(target + ": load of " + _blocksDue + " blocks into " + _loadFile);
            Send(code, 0x04);
        }
        else if (data[0] == 0x03 && data.Length >= 17 && _blocksIn < _blocksDue)
        {
            using (FileStream file = new FileStream(_loadFile, FileMode.Append))
                file.Write(data, 1, 16);
            _blocksIn++;
            Console.WriteLine(target + ": block " + _blocksIn + " of " + _blocksDue);
            if (_blocksIn < _blocksDue)
                Send(code, 0x04);
        }
        else
            Console.WriteLine(target + ": not handled " + BitConverter.ToString(data));
    }
}
