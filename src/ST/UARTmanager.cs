/*
 * Finds a device on a serial port and exchanges framed commands with it, using a reply timeout
 * counted in timer ticks. A background thread feeds read bytes to ProcessRecievedData, which
 * parses 0xCD frames, acknowledges each valid one with 0xDA and raises CommandRecieved. A 200 ms
 * send timer counts _sendTimeout down after every SendCommand; a one-shot check timer either scans
 * ports with FindDevice or sends CheckCmd. A received 0xDA, or while connected any byte, ends the
 * wait, and a countdown reaching zero marks the link lost. Start runs the thread and timers.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace ST
{
    namespace UARTManager
    {
        class UARTManager
        {
            //Thread that reads the COM port
            Thread ThreadReader;
            //interval between sending control commands in ms
            public double CheckInterval { get; set; }
            //control command code sent to connected device
            public byte CheckCmd { get; set; }

            /// <summary>
            /// True once a port has answered the check; it changes which bytes end the reply wait
            /// and how long the wait is.
            /// </summary>
            bool _isDeviceFound;
            public uint SendTimeout { get; set; }
            /// <summary>
            /// Имя порта
            /// </summary>
            public string PortName { get; private set; }
            enum WaitFor { Cd, CommandCode, ByteCount1, ByteCount2, Data, Crc };

            /// <summary>
            /// Event arises when a command is received from device
            /// </summary>
            public event CommandRecievedEventHandler CommandRecieved;

            /// <summary>
            /// Event arises when connection with a device is established
            /// </summary>
            public event StatusChangedEventHandler StatusChanged;

            public delegate void CommandRecievedEventHandler(object sender, EventArgs e);
            public delegate void StatusChangedEventHandler(object sender, EventArgs e);

            bool _isCmdRecieved;
            /// <summary>
            /// Raw bytes of the frame being parsed, from the 0xCD marker; 270 bytes hold the
            /// 260-byte data limit plus 5 framing bytes.
            /// </summary>
            byte[] _cmd;
            bool _status;
            /// <summary>
            /// Status showing if a connection is established, when status is true - connection has to be established
            /// </summary>
            public bool Status 
            {
                get
                {
                    return _status;
                }

                private set
                {
                    bool s = _status;
                    _status = value;
                    // StatusChanged fires only when the value really changes; FindDevice relies on
                    // this by clearing _status before setting Status true.
                    if (StatusChanged != null && _status != s)
                        StatusChanged(this, new EventArgs());
                }

            }
            /// <summary>
            /// Confirmation that a command has been sent from device
            /// </summary>
            public bool IsCommandRecieved {
                get
                {
                    return _isCmdRecieved;
                }

                private set
                {
                    _isCmdRecieved = value;
                    // With a handler attached the flag is raised and cleared again at once;
                    // without one it stays true.
                    if (CommandRecieved != null && _isCmdRecieved)
                    {
                        CommandRecieved(this, new EventArgs());
                        _isCmdRecieved = false;
                    }
                }
            }
            /// <summary>
            /// Commands and data sent from device to this manager
            /// </summary>
            public byte[] Command
            {
                get
                {
                    return _cmd;
                }

                private set
                {
                    _cmd = value;
                }
            }
            public object locker = new object();   // для синхронизации отправки данных

            SerialPort _port;
            Timer _sendTimer;
            Timer _checkTimer;
            Timer _readTimer;
            
            /// <summary>
            /// Remaining 200 ms send-timer ticks before a reply counts as missing; 0 means no reply
            /// is awaited.
            /// </summary>
            uint _sendTimeout;
            /// <summary>
            /// Write position in _cmd, reset to 0 after each frame or rejected byte.
            /// </summary>
            Int16 _cmdCounter;
            byte _crc;
            UInt16 _byteCount;
            WaitFor _waitFor;

            public UARTManager()
            {
                ThreadReader = new Thread(Port_DataReceived);
                ThreadReader.IsBackground = true;
                CheckInterval = 1000;
                CheckCmd = 0xC0;
                SendTimeout = 5;
                PortName = "COM";
                _isDeviceFound = false;
                
                _checkTimer = new Timer();
                _sendTimer = new Timer();
                _readTimer = new Timer();
                // Created under the name "COM", which FindDevice treats as no chosen port and
                // replaces before opening.
                _port = new SerialPort("COM", 9600, Parity.None, 8, StopBits.One);
                
                _isCmdRecieved = false;
                _cmd = new byte[270];
                _status = false;
                
                _sendTimer.Elapsed += new ElapsedEventHandler(SendTimerCallBack);
                _sendTimer.AutoReset = true;
                // Each tick is 200 ms, so _sendTimeout counts in units of 200 ms.
                _sendTimer.Interval = 200;
                _checkTimer.Elapsed += new ElapsedEventHandler(CheckTimerCallBack);
                // The check timer is one-shot and restarted at the end of its callback, so a long
                // port scan never overlaps the next check.
                _checkTimer.AutoReset = false;
            }

            /// <summary>
            /// Calling Start a second time throws, because a thread can be started only once.
            /// </summary>
            public void Start()
            {
                ThreadReader.Start();
                _checkTimer.Interval = CheckInterval;
                _checkTimer.Start();
                _readTimer.Start();
                _sendTimer.Start();
            }

            public void SendCommand(byte cmd, UInt16 dataByteCount, byte[] data)
            {
                // Locks on locker, as receive processing does, so a frame and an acknowledgement
                // never interleave on the port.
                lock (locker)
                {
                    uint msgLength = (uint)(dataByteCount + 5);
                    // The frame is marker 0xCD, code, two length bytes, data and checksum, so
                    // dataByteCount + 5 bytes; data may be null when dataByteCount is 0 and must
                    // hold at least dataByteCount bytes.
                    byte[] command = new byte[msgLength]; 
                    // Example: CheckCmd 0xC0 with no data gives CD C0 00 00 8D, since 0xCD + 0xC0
                    // = 0x18D wraps to 0x8D.
                    byte crc = 0xCD;
                    command[0] = 0xCD;
                    command[1] = cmd;
                    command[2] = BitConverter.GetBytes(dataByteCount)[0];
                    command[3] = BitConverter.GetBytes(dataByteCount)[1];
                    crc += command[2];
                    crc += command[3];
                    crc += cmd;
                    for (int i = 0; i < dataByteCount; i++)
                    {
                        crc += data[i];
                        command[4 + i] = data[i];
                    }
                    command[msgLength - 1] = crc;
                    try
                    {
                        _port.Write(command, 0, (int)msgLength);
                    }
                    catch
                    { }
                    // Arms the reply wait only if none is running: SendTimeout ticks (5, about 1 s)
                    // while searching, 15 (about 3 s) once found.
                    if (_sendTimeout == 0)
                    {
                        if (!_isDeviceFound)
                            _sendTimeout = SendTimeout;
                        else
                            _sendTimeout = 15;
                    }
                }
            }
            private void SendOK()
            {
                // Taking locker again works because Monitor locks are re-entrant, and
                // ProcessRecievedData calls this while holding it on the same thread.
                lock (locker)
                {
                    byte[] command = new byte[1];
                    command[0] = 0xDA;
                    if (_port.IsOpen)
                        _port.Write(command, 0, 1);
                }
            }
            
            private void ProcessRecievedData(byte b)
            {
                lock (locker)
                {
                    _cmd[_cmdCounter++] = b;
                    _crc += b;
                    // While connected, any incoming byte counts as a live device and ends the
                    // wait.
                    if (_isDeviceFound)
                        _sendTimeout = 0;
                    switch (_waitFor)
                    {
                        case WaitFor.Cd:
                            // Before a device is found, only a 0xDA arriving in this state ends
                            // the wait, which is what FindDevice watches for.
                            if (b == 0xDA)
                                _sendTimeout = 0;
                            if (b == 205)
                            {
                                _waitFor = WaitFor.CommandCode;
                                return;
                            }
                            break;

                        case WaitFor.CommandCode:
                            // Only codes 0xC0 to 0xCF are accepted; any other drops the frame.
                            if (b >= 0xC0 && b < 0xD0)
                            {
                                _waitFor = WaitFor.ByteCount1;
                                return;
                            }
                            break;

                        case WaitFor.ByteCount1:
                            _byteCount = b;
                            _waitFor = WaitFor.ByteCount2;
                            return;

                        case WaitFor.ByteCount2:
                            _byteCount += (UInt16)(b << 8);
                            // Data longer than 260 bytes is rejected, which keeps the frame inside
                            // _cmd.
                            if (_byteCount <= 260)
                            {
                                if (_byteCount == 0)
                                    _waitFor = WaitFor.Crc;
                                else
                                    _waitFor = WaitFor.Data;
                                return;
                            }
                            break;

                        case WaitFor.Data:
                            if (_byteCount > 1)
                                _byteCount--;
                            else
                                _waitFor = WaitFor.Crc;
                            return;

                        case WaitFor.Crc:
                            _crc -= b;
                            // The sum of all bytes before the checksum must equal it; a valid
                            // frame is acknowledged before CommandRecieved runs, and that handler
                            // runs under locker while _cmd still holds the frame.
                            if (_crc == b)
                            {
                                SendOK();
                                IsCommandRecieved = true;
                            }
                            // Both a finished frame and a rejected byte fall through to the reset
                            // below.
                            break;
                    }
                    _waitFor = WaitFor.Cd;
                    _crc = 0;
                    _cmdCounter = 0;
                }
            }

            private void SendTimerCallBack(object sender, EventArgs e)
            {
                lock (locker)
                {
                    if (_sendTimeout > 0)
                    {
                        --_sendTimeout;
                        // The countdown ran out without a reply: the parser is reset and the link
                        // treated as lost.
                        if (_sendTimeout == 0)
                        {
                            _waitFor = WaitFor.Cd;
                            _crc = 0;
                            _cmdCounter = 0;
                            // When connected, Status drops with an event; during a search only
                            // _status is cleared, telling FindDevice this port failed without
                            // raising an event.
                            if (_isDeviceFound)
                            {
                                _isDeviceFound = false;
                                Status = false;
                            }
                            else
                                _status = false;
                        }
                    }
                }
            }

            private void CheckTimerCallBack(object sender, EventArgs e)
            {
                if (!_isDeviceFound)
                    FindDevice();
                else
                    SendCommand(CheckCmd, 0, null);
                _checkTimer.Start();
            }

            private void Port_DataReceived()
            {
                while (true)
                {
                    try
                    {
                        // IsOpen is checked again before Read because FindDevice may close the
                        // port from the timer thread at any time; errors only pause 1 ms.
                        if (_port.IsOpen && _port.BytesToRead > 0)
                        {
                            byte[] recieved = new byte[_port.BytesToRead];
                            if (_port.IsOpen)
                                _port.Read(recieved, 0, recieved.Length);
                            for (int i = 0; i < recieved.Length; i++)
                                ProcessRecievedData(recieved[i]);
                        }
                        else
                            Thread.Sleep(1);
                    }
                    catch
                    {
                        Thread.Sleep(1);
                    }
                }
            }

            private void FindDevice()
            {
                // A previously found port is tried first; "COM" means none is known.
                if (PortName != "COM")
                {
                    try
                    {
                        _port.Close();
                        _port.Open();
                        // _status is set true before the probe and stays true only if a 0xDA ends
                        // the wait, since a timeout clears it.
                        _status = true;
                        SendCommand(CheckCmd, 0, null);
                        // Busy-waits on the timer thread until the acknowledgement or the send
                        // timer brings _sendTimeout to 0.
                        while (_sendTimeout > 0)
                            Thread.Sleep(1);
                        if (_status)
                        {
                            _status = false;
                            // _status is cleared first so the Status setter sees a change and
                            // raises StatusChanged.
                            Status = true;
                            _isDeviceFound = true;
                            return;
                        }
                    }
                    catch
                    { }
                }
                // Reset so that a failed scan leaves PortName at "COM" and the next check scans
                // again.
                PortName = "COM";
                // Ports are tried in reverse order of GetPortNames; an open failure moves on to
                // the next one.
                foreach (string name in System.IO.Ports.SerialPort.GetPortNames().Reverse().ToArray())
                {
                    try
                    {
                        _port.Close();
                        _port.PortName = name;
                        _port.Open();
                        _status = true;
                        SendCommand(CheckCmd, 0, null);
                        while (_sendTimeout > 0)
                            Thread.Sleep(1);
                        if (_status)
                        {
                            PortName = name;
                            
                            _status = false;
                            Status = true;
                            _isDeviceFound = true;
                            break;
                        }
                    }
                    catch
                    { }
                }
                return;
            }
        }
    }
}
