using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using ST;

namespace LaserGasTestApplication.Tests
{
    /// <summary>
    /// The cable in the tests: what the program writes is kept, bytes fed in are read back, and
    /// Answer, when set, gives the device's reply to each frame written.
    /// </summary>
    class FakeUart : IUart
    {
        public readonly List<byte[]> Written = new List<byte[]>();
        public Func<byte, byte[], byte[]> Answer;
        public int Starts;
        private readonly Queue<byte> _in = new Queue<byte>();

        public bool IsOpen { get; private set; }
        public void Init(string port, int baudRate, Parity parity, StopBits stopBits) { }
        public void SetPortName(string name) { }
        public void Start() { Starts++; IsOpen = true; }
        public void Stop() { IsOpen = false; }
        public int BytesToRead() { lock (_in) return _in.Count; }

        public byte[] ReadBytes()
        {
            lock (_in)
            {
                byte[] bytes = _in.Count > 0 ? _in.ToArray() : null;
                _in.Clear();
                return bytes;
            }
        }

        public void WriteBytes(byte[] bytes)
        {
            lock (Written)
                Written.Add(bytes);
            byte[] reply = Answer == null ? null : Answer(bytes[3], bytes.Skip(6).Take(bytes.Length - 7).ToArray());
            if (reply != null)
                Feed(reply);
        }

        public void Feed(params byte[] bytes)
        {
            lock (_in)
                foreach (byte b in bytes)
                    _in.Enqueue(b);
        }

        /// <summary>
        /// The data of each frame written with this code.
        /// </summary>
        public List<byte[]> Sent(byte code)
        {
            lock (Written)
                return Written.Where(w => w[3] == code).Select(w => w.Skip(6).Take(w.Length - 7).ToArray()).ToList();
        }

        public static byte[] Frame(byte code, params byte[] data)
        {
            byte[] frame = new byte[] { 0xCD, code, (byte)data.Length, (byte)(data.Length >> 8) }.Concat(data).ToArray();
            return frame.Concat(new[] { (byte)frame.Sum(b => b) }).ToArray();
        }

        /// <summary>
        /// A record as the device stores it: the 12-byte header and the values, in whole
        /// 256-byte fragments.
        /// </summary>
        public static byte[] Record(byte mode, byte units, float reference, params float[] values)
        {
            byte[] image = new byte[(3 + values.Length + 63) / 64 * 256];
            image[0] = 0xDA;
            BitConverter.GetBytes((ushort)values.Length).CopyTo(image, 1);
            image[3] = mode;
            image[4] = units;
            BitConverter.GetBytes(reference).CopyTo(image, 5);
            for (int i = 0; i < values.Length; i++)
                BitConverter.GetBytes(values[i]).CopyTo(image, 12 + 4 * i);
            return image;
        }

        /// <summary>
        /// Answers preview and fragment requests from the given records; any other is empty.
        /// </summary>
        public static Func<byte, byte[], byte[]> Device(Dictionary<int, byte[]> records)
        {
            return (code, data) =>
            {
                byte[] image;
                if (code == 0xC0)
                    return Frame(code, data);
                if (code != 0xC4 || data[0] > 1)
                    return null;
                records.TryGetValue(data[2], out image);
                if (data[0] == 0)
                    return Frame(code, new byte[] { 0, 1, data[2] }.Concat((image ?? new byte[32]).Take(32)).ToArray());
                if (image == null || data[3] * 256 >= image.Length)
                    return Frame(code, 1, 0);
                return Frame(code, new byte[] { 1, 1, data[2], data[3] }.Concat(image.Skip(256 * data[3]).Take(256)).ToArray());
            };
        }
    }
}
