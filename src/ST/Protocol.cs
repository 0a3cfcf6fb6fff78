/*
 * Frames, sends and parses messages over an IUart and tracks whether the peer answers. The
 * constructor starts two background threads that idle until Start. One polls the port every 100 ms
 * and feeds bytes to the MessageConstruct state machine; the other sends a check every half
 * timeout and judges on every second tick whether a reply came. Valid frames are echoed (the
 * peer's check), mark the own check answered, or go out through MessageRecieved. A frame is 0xCD,
 * code, length low byte first, data and a one-byte sum; outgoing frames start with two 0xFF bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Threading;


namespace ST
{
    internal class Protocol
    {
        public class MessageRecievedEventArgs : EventArgs
        {
            public Message RecievedMessage;
            public MessageRecievedEventArgs(Message mess)
            { RecievedMessage = mess; }
        }

        public class StatusChangedEventArgs : EventArgs
        {
            public bool Status;
            public StatusChangedEventArgs(bool status)
            { Status = status; }
        }

        public event MessageRecievedEventHandler MessageRecieved;

        public event StatusChangedEventHandler StatusChanged;

        private bool _isStarted;
        private IUart _port;
        private Thread _readThread;
        private Thread _checkThread;
        /// <summary>
        /// _checkCmd/_checkParam are the check this side sends and expects answered;
        /// _clientCheckCmd/_clientCheckParam are the peer's check, which is echoed back.
        /// </summary>
        private byte _checkCmd;
        private byte _checkParam;
        private byte _clientCheckCmd;
        private byte _clientCheckParam;
        private UInt16 _maxMsgSize;
        private bool _status;
        public bool Status 
        { 
            get 
            {
                return _status;
            } 
            private set
            {
                // StatusChanged is raised only on a real change, and with a null sender.
                if (_status != value)
                {
                    _status = value;
                    if (StatusChanged != null)
                        StatusChanged(null, new StatusChangedEventArgs(_status));
                }
            }
        }
        private UInt16 _timeout;
        private object locker = new object();   // для синхронизации отправки данных
        private Int16 _cmdCounter;
        private byte _crc;
        private UInt16 _byteCount;
        enum WaitFor { Cd, CommandCode, ByteCount1, ByteCount2, Data, Crc };
        private WaitFor _waitFor;
        /// <summary>
        /// Written by the read thread when the check reply arrives and cleared by the check thread
        /// once judged; the two threads share it.
        /// </summary>
        private bool _checkCmdAnswered = true;
        /// <summary>
        /// Bytes of the frame being parsed, starting with the 0xCD marker; cleared after every
        /// completed or rejected frame.
        /// </summary>
        private List<byte> _cmd = new List<byte>();

        public class Message
        {
            public byte Code;
            public byte[] Params;

            public Message(byte code, params byte[] _params)
            {
                Code = code;
                Params = _params;
            }
        }

        public delegate void MessageRecievedEventHandler(object sender, MessageRecievedEventArgs e);
        public delegate void StatusChangedEventHandler(object sender, StatusChangedEventArgs e);

        public Protocol(IUart uart, 
            byte checkCmd, byte checkParam, 
            byte clientCheckCmd, byte clientCheckParam, 
            UInt16 timeout, UInt16 maxMsgSize
            )
        {
            _port = uart;
            _isStarted = false;
            _checkCmd = checkCmd;
            _checkParam = checkParam;
            _clientCheckCmd = clientCheckCmd;
            _clientCheckParam = clientCheckParam;
            _status = false;
            _readThread = new Thread(_readThreadProc);
            _readThread.IsBackground = true;
            _timeout = timeout;
            _maxMsgSize = maxMsgSize;
            _checkThread = new Thread(_checkThreadProc);
            _checkThread.IsBackground = true;
            _readThread.Start();
            _checkThread.Start();
        }

        public bool Start()
        {
            // Cleared so that the first judgement after starting needs a fresh reply.
            _checkCmdAnswered = false;
            _isStarted = true;
            return true;
        }

        public void Restart()
        {
            try
            {
                // Port errors, including a failed reopen, are swallowed; the check thread retries
                // on every later missed reply.
                _port.Stop();
                _port.Start();
            }
            catch { }
        }

        public void Stop()
        {
            try
            {
                _port.Stop();
            }
            catch { }
            _isStarted = false;
            Status = false;
        }

        private void _checkThreadProc()
        {
            bool isOdd = false;
            while (true)
            {
                if (_isStarted)
                {
                    // With timeout 1000 a check goes out every 500 ms and a reply is judged every
                    // 1000 ms, so the device gets a full timeout to answer.
                    Thread.Sleep(_timeout/2);
                    if (isOdd)
                    {
                        if (_checkCmdAnswered)
                        {
                            _checkCmdAnswered = false;
                            Status = true;
                        }
                        else
                        {
                            Status = false;
                            // A missed reply drops Status and reopens the port.
                            Restart();
                        }
                    }
                    isOdd = !isOdd;
                    SendCommand(_checkCmd, _checkParam);
                }
                else
                    Thread.Sleep(10);
            }
        }

        private void _readThreadProc()
        {
            while (true)
            {
                if (_isStarted)
                {
                    Thread.Sleep(100);
                    try
                    {
                        byte[] recieved = _port.ReadBytes();

                        if (recieved != null)
                            foreach (byte b in recieved)
                                MessageConstruct(b);
                    }
                    catch { }
                }
                else
                    Thread.Sleep(10);
            }
        }



        private void MessageConstruct(byte b)
        {
            _cmd.Add(b);
            _cmdCounter++;
            // _crc sums every byte of the frame, including the checksum byte itself, which the Crc
            // case subtracts back out.
            _crc += b;

            switch (_waitFor)
            {
                case WaitFor.Cd:
                    // Any byte other than 205 (0xCD) here falls to the reset below, which is how
                    // the 0xFF preamble and stray bytes get skipped.
                    if (b == 205)
                    {
                        _waitFor = WaitFor.CommandCode;
                        return;
                    }
                    break;

                case WaitFor.CommandCode:
                    _waitFor = WaitFor.ByteCount1;
                    return;

                case WaitFor.ByteCount1:
                    _byteCount = b;
                    // First the low length byte alone, then the full 16-bit length, must not
                    // exceed _maxMsgSize; otherwise the frame is dropped.
                    if (_byteCount <= _maxMsgSize)
                    {
                        _waitFor = WaitFor.ByteCount2;
                        return;
                    }
                    break;

                case WaitFor.ByteCount2:
                    _byteCount += (UInt16)(b << 8);
                    if (_byteCount <= _maxMsgSize)
                    {
                        // A zero length goes straight to the checksum.
                        if (_byteCount == 0)
                            _waitFor = WaitFor.Crc;
                        else
                            _waitFor = WaitFor.Data;
                        return;
                    }
                    break;

                case WaitFor.Data:
                    // _byteCount counts the data bytes down; the last data byte switches to Crc.
                    if (_byteCount > 1)
                        _byteCount--;
                    else
                        _waitFor = WaitFor.Crc;
                    return;

                case WaitFor.Crc:
                    _crc -= b;
                    // Example: code 0x10 with no data arrives as CD 10 00 00 DD, since 0xCD + 0x10
                    // = 0xDD; the sum wraps modulo 256.
                    if (_crc == b)
                    {
                        // Params are the bytes after the four header bytes, without the trailing
                        // checksum.
                        byte[] m = new byte[_cmd.Count - 5];
                        Array.Copy(_cmd.ToArray(), 4, m, 0, _cmd.Count - 5);
                        Message message = new Message(_cmd[1], //code 
                                                      m //msg params
                                                     );
                        _waitFor = WaitFor.Cd;
                        _crc = 0;
                        _cmd.Clear();
                        if (message.Code == _clientCheckCmd && message.Params.Length > 0 && message.Params[0] == _clientCheckParam)
                        {
                            // The peer's check is answered by echoing its code and first
                            // parameter.
                            SendCommand(message.Code, message.Params[0]);
                            return;
                        }
                        else if (message.Code == _checkCmd && message.Params.Length > 0 && message.Params[0] == _checkParam)
                        {
                            _checkCmdAnswered = true;
                            return;
                        }
                        else if (MessageRecieved != null)
                            MessageRecieved(null, new MessageRecievedEventArgs(message));
                        return;
                    }
                    break;

                default:
                    break;
            }

            _waitFor = WaitFor.Cd;
            _crc = 0;
            _cmd.Clear();
        }

        /// <param name="data">Если никаких данных не нужно посылать, то надо либо отправить массив из нулевых байт размером 0, либо не передавать этот параметр в функцию</param>
        public void SendCommand(byte cmd, params byte[] data)
        {
            // The lock keeps frames from the check thread, the read thread's echoes and outside
            // callers from interleaving on the port.
            lock (locker)
            {
                // The whole frame is data length plus 7: two 0xFF bytes, marker, code, two length
                // bytes and the checksum.
                uint msgLength = (uint)(data.Length + 5);
                byte[] command = new byte[msgLength + 2]; 
                // The checksum starts at 0xCD because it covers the marker but not the 0xFF bytes,
                // matching MessageConstruct, which discards bytes before the marker.
                byte crc = 0xCD;
                command[0] = 0xFF;
                command[1] = 0xFF;
                command[2] = 0xCD;
                command[3] = cmd;
                command[4] = BitConverter.GetBytes((UInt32)data.Length)[0];
                command[5] = BitConverter.GetBytes((UInt32)data.Length)[1];
                crc += command[4];
                crc += command[5];
                crc += cmd;
                for (int i = 0; i < data.Length; i++)
                {
                    crc += data[i];
                    command[6 + i] = data[i];
                }
                command[msgLength + 2 - 1] = crc;
                try
                {
                    // Write errors are dropped silently; a lost check frame shows up later as
                    // Status false.
                    _port.WriteBytes(command);
                }
                catch
                {
                }
            }
        }
    
    }
}
