/*
 * Sends firmware to one of two targets in 16-byte blocks through a Protocol. ReadFW decodes a hex
 * text file into _mm, _im and _em, and StartLoad announces the block counts and resets the
 * counter. Each device reply passed to MessageHandler with first parameter 4 triggers the next
 * block, taken from _mm, then _em, then _im, and the target's completion event fires after the
 * last one. ReadFW must succeed first, because the arrays are only set there.
 */
using System;
using System.Linq;
using System.IO;
using System.IO.Ports;
using System.Timers;
using ST;


namespace LaserGasTestApplication
{
    internal class Bootloader
    {
        public enum Target { Mb, Hht };

        public event FlashCompleteEventHandler MbFlashComplete;
        
        public event FlashCompleteEventHandler HhtFlashComplete;

        public delegate void FlashCompleteEventHandler(object sender, EventArgs e);

        private Protocol _protocol;
        /// <summary>
        /// Counts the 16-byte blocks already sent, indexing _mm, _em and _im as one sequence; both
        /// targets share it.
        /// </summary>
        private int _counter;
        byte[] _mm;
        byte[] _em;
        byte[] _im;

        public Bootloader(Protocol protocol)
        {
            _protocol = protocol;
            
        }

        public bool ReadFW(string path)
        {
            StreamReader file;
            try
            {
                file = new StreamReader(new FileStream(path, FileMode.Open));
                
            }
            catch
            {
                return false;
            }
            try
            {
                string str = file.ReadLine(); //Чтение первой строки
                UInt16 mmBeg = Convert.ToUInt16(str.Split(' ')[0], 16);
                UInt16 emBeg = Convert.ToUInt16(str.Split(' ')[1], 16);

                str = file.ReadLine(); //Чтение второй строки
                // Each two hex digits become one byte, so "0A1B" gives {0x0A, 0x1B}; a bad digit
                // or an odd-length line throws, and ReadFW returns false.
                byte[] mmA = new byte[str.Length / 2];
                for (int c = 0; c < str.Length; c += 2)
                    mmA[c / 2] = (Convert.ToByte(str.Substring(c, 2), 16));
                str = file.ReadLine(); //чтение третьей строки
                byte[] imA = new byte[str.Length / 2];
                for (int c = 0; c < str.Length; c += 2)
                    imA[c / 2] = (Convert.ToByte(str.Substring(c, 2), 16));
                str = file.ReadLine(); //чтение четвертой строки
                byte[] emA;
                // The fourth line is optional: at end of file ReadLine gives null and _em is left
                // empty.
                if (str != null)
                {
                    emA = new byte[str.Length / 2];
                    for (int c = 0; c < str.Length; c += 2)
                        emA[c / 2] = (Convert.ToByte(str.Substring(c, 2), 16));
                }
                else
                    emA = new byte[0];

                // The fields change only after every line has parsed, so a failed read keeps the
                // firmware loaded before.
                _mm = mmA;
                _im = imA;
                _em = emA;
            }
            catch
            {
                file.Close();
                return false;
            }
            file.Close();
            return true;
        }

        public void StartLoad(Target t)
        {
            _counter = 0;
            byte[] prm = { 2 };//Тип прошивки
            // Counts are whole blocks from integer division, two bytes each via BitConverter; a
            // 4096-byte _mm gives 256, bytes 0x00 0x01 on a little-endian machine.
            prm = prm.Concat(BitConverter.GetBytes((UInt16)(_mm.Length / 16))).ToArray(); //Длинна прошиваемой памяти сегмента 0, затем сегмента 1
            prm = prm.Concat(BitConverter.GetBytes((UInt16)(_em.Length / 16))).ToArray();
            if (t == Target.Mb)
                _protocol.SendCommand(0xB1, prm);
            else
                _protocol.SendCommand(0xB2, prm);
        }

        /// <summary>
        /// Sends only the target's command code with the single parameter 0.
        /// </summary>
        public void StartBootloader(Target t)
        {
            if (t == Target.Mb)
                _protocol.SendCommand(0xB1, 0);
            else
                _protocol.SendCommand(0xB2, 0);
        }

        public double GetProgress()
        {
            // Percent of all three arrays sent; with _mm 32, _em 0 and _im 16 bytes (48 total),
            // two sent blocks give 2*16*100/48 ≈ 66.7.
            return ((double)_counter * 16 * 100) / (_mm.Length + _em.Length + _im.Length);
        }
        /// <param name="m">Полученное сообщение, по нему проверяется, была ли прошивка завершена</param>
        public void MessageHandler(Protocol.Message m)
        {
            // A reply with the Mb code and first parameter 4 asks for the next block: the frame is
            // byte 3 followed by 16 firmware bytes.
            if (m.Code == 0xB1 && m.Params[0] == 4)
            {
                byte[] prm = { 3 };

                // The counter picks the array: with _mm 32 bytes and _em 16, counters 0 and 1 read
                // _mm, 2 reads _em block 0, and 3 onward read _im from block 0.
                if (_counter < _mm.Length / 16)
                    for (int c = 0; c < 16; c++)
                        prm = prm.Concat(new byte[1] { _mm[16 * _counter + c] }).ToArray();
                else if (_counter < (_mm.Length + _em.Length) / 16)
                {
                    int i = _counter - (_mm.Length / 16);
                    for (int c = 0; c < 16; c++)
                        prm = prm.Concat(new byte[1] { _em[16 * i + c] }).ToArray();
                }
                else
                {
                    int i = _counter - (_mm.Length / 16) - (_em.Length / 16);
                    for (int c = 0; c < 16; c++)
                        prm = prm.Concat(new byte[1] { _im[16 * i + c] }).ToArray();
                }
                
                _protocol.SendCommand(0xB1, prm);

                _counter += 1;
                // Completion needs an exact match of bytes sent against the total, so the event
                // fires once, right after the last block.
                if (16 * _counter == _mm.Length + _em.Length + _im.Length)
                    if (MbFlashComplete != null)
                        MbFlashComplete(this, new EventArgs());
            }
            // Same block sequence for the Hht target, answering with code 0xB2 and raising
            // HhtFlashComplete.
            if (m.Code == 0xB2 && m.Params[0] == 4)
            {
                byte[] prm = { 3 };
                if (_counter < _mm.Length / 16)
                    for (int c = 0; c < 16; c++)
                        prm = prm.Concat(new byte[1] { _mm[16 * _counter + c] }).ToArray();
                else if (_counter < (_mm.Length + _em.Length) / 16)
                {
                    int i = _counter - (_mm.Length / 16);
                    for (int c = 0; c < 16; c++)
                        prm = prm.Concat(new byte[1] { _em[16 * i + c] }).ToArray();
                }
                else
                {
                    int i = _counter - (_mm.Length / 16) - (_em.Length / 16);
                    for (int c = 0; c < 16; c++)
                        prm = prm.Concat(new byte[1] { _im[16 * i + c] }).ToArray();
                }
                _protocol.SendCommand(0xB2, prm);

                _counter += 1;
                if (16 * _counter == _mm.Length + _em.Length + _im.Length)
                    if (HhtFlashComplete != null)
                        HhtFlashComplete(this, new EventArgs());
            }
        }

    }
}
