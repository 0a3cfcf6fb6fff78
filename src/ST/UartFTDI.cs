/*
 * Implements IUart on an FTDI USB serial device through the FTD2XX_NET wrapper. Init only stores
 * the name and maps .NET parity and stop-bit settings to FTDI codes; Start opens the device by
 * description and applies them. Each driver result assigned to _FT_STATUS throws unless it is
 * FT_OK, so Start stops at the first failing step with IsOpen unchanged, while WriteBytes and
 * BytesToRead swallow such errors.
 */
using System;
using System.IO.Ports;

using FTD2XX_NET;


namespace ST
{
    /// <summary>
    /// Класс описывающий работу COM-порта
    /// </summary>
    internal class UartFTDI : IUart
    {
        /// <summary>
        /// Конструктор класса описывающего COM-порт
        /// </summary>
        public UartFTDI()
	    {
        }


        /// <summary>
        /// Объект для работы с FTDI
        /// </summary>
        private FTDI Ftdi = new FTDI();
        /// <summary>
        /// Имя порта
        /// </summary>
        private string _portName;
        /// <summary>
        /// Значение переменной ft_status
        /// </summary>
        private FTDI.FT_STATUS _ft_status;
        /// <summary>
        /// FTDI codes for stop bits and parity, filled by Init and used by Start; unsupported
        /// settings fall back to one stop bit and no parity.
        /// </summary>
        private byte _ftStopBits;
        private byte _ftParity;
        private uint _ftBaudRate;
        /// <summary>
        /// FT - статус
        /// </summary>
        private FTDI.FT_STATUS _FT_STATUS
        {
            get
            {
                return _ft_status;
            }
            set
            {
                _ft_status = value;
                // Any status other than FT_OK throws, turning each driver call written through
                // this property into an exception.
                if (_ft_status != FTDI.FT_STATUS.FT_OK)
                    throw new Exception("FTDI ERROR: " + _ft_status.ToString());
            }
        }

        public bool IsOpen { get; private set; }

        /// <summary>
        /// Инициализирует класс
        /// </summary>
        public void Init(string name, int baudRate = 9600, Parity parity = Parity.None, StopBits stopBits = StopBits.One)
        {
            switch (stopBits)
            {
                case StopBits.One:
                    _ftStopBits = FTDI.FT_STOP_BITS.FT_STOP_BITS_1; 
                    break;
                case StopBits.Two:
                    _ftStopBits = FTDI.FT_STOP_BITS.FT_STOP_BITS_2;
                    break;
                default:
                    _ftStopBits = FTDI.FT_STOP_BITS.FT_STOP_BITS_1; 
                    break;
            }
            switch (parity)
            {
                case Parity.Even:
                    _ftParity = FTDI.FT_PARITY.FT_PARITY_EVEN;
                    break;
                case Parity.Mark:
                    _ftParity = FTDI.FT_PARITY.FT_PARITY_MARK;
                    break;
                case Parity.None:
                    _ftParity = FTDI.FT_PARITY.FT_PARITY_NONE;
                    break;
                case Parity.Odd:
                    _ftParity = FTDI.FT_PARITY.FT_PARITY_ODD;
                    break;
                case Parity.Space:
                    _ftParity = FTDI.FT_PARITY.FT_PARITY_SPACE;
                    break;
                default:
                    _ftParity = FTDI.FT_PARITY.FT_PARITY_NONE;
                    break;
            }
            // Nothing is opened here; Init must come before Start.
            _portName = name;
            _ftBaudRate = (uint)baudRate;
        }

        /// <summary>
        /// Запускает порт
        /// </summary>
        public void Start()
        { 
            // The stored name is matched against the device description, not a COM port name.
            _FT_STATUS = Ftdi.OpenByDescription(_portName);
            Ftdi.ResetDevice();

            _FT_STATUS = Ftdi.SetBaudRate(_ftBaudRate);

            _FT_STATUS = Ftdi.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, _ftStopBits, _ftParity);

            _FT_STATUS = Ftdi.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);

            // A read timeout of 5000 ms and a write timeout of 0 are passed to the driver.
            _FT_STATUS = Ftdi.SetTimeouts(5000, 0);

            // Both buffers are purged so bytes left from before opening are not parsed.
            _FT_STATUS = Ftdi.Purge(FTDI.FT_PURGE.FT_PURGE_RX);
            _FT_STATUS = Ftdi.Purge(FTDI.FT_PURGE.FT_PURGE_TX);

            IsOpen = true;
        }

        /// <summary>
        /// Читает все доступные байты
        /// </summary>
        public byte[] ReadBytes()
        {
            UInt32 BytesToRead = 0;
            UInt32 BytesRead = 0;

            // Asks for exactly the bytes the driver reports available; returns null rather than an
            // empty array when there are none, and throws on a driver error.
            _FT_STATUS = Ftdi.GetRxBytesAvailable(ref BytesToRead);
            byte[] From = new byte[BytesToRead];
            if (BytesToRead > 0)
            {
                _FT_STATUS = Ftdi.Read(From, BytesToRead, ref BytesRead);
                return From;
            }
            return null;
        }

        public void WriteBytes(byte[] bytes)
        {
            UInt32 Written = 0;
            try
            {
                // Failures, including the status exception, are swallowed, so a write error never
                // reaches the caller.
                _FT_STATUS = Ftdi.Write(bytes, bytes.Length, ref Written);
            }
            catch { }
        }

        /// <summary>
        /// Останавливает порт
        /// </summary>
        public void Stop()
        {
            // The Close result is not checked, and IsOpen becomes false either way.
            Ftdi.Close();
            IsOpen = false;
        }

        /// <summary>
        /// Changes only the stored name; it takes effect at the next Start.
        /// </summary>
        public void SetPortName(string name)
        {
            _portName = name;
        }
        
        /// <summary>
        /// Returns 0 on any driver error as well as when nothing is waiting.
        /// </summary>
        public int BytesToRead()
        {
            try
            {
                UInt32 BytesToRead = 0;
                
                _FT_STATUS = Ftdi.GetRxBytesAvailable(ref BytesToRead);
                return (int)BytesToRead;
            }
            catch { return 0; }
        }
    }
}
