/*
 * Drives one serial device that it finds through WMI. It takes the first plug-and-play entry whose
 * name holds "(COM" and a fixed marker word, opens that port at 9600 baud with one stop bit and no
 * parity, and swaps checksummed byte frames with it. The parameter setters write 20-byte frames,
 * wait 100 ms for a 6-byte reply whose byte 5 is one letter, and close the port before each
 * return. The run methods send a 6-byte start frame and then take 14-byte data frames, each
 * decoded into a vol/cur pair, until a 6-byte status frame ends the run. Event-style runs parse on
 * the port's DataReceived thread and pass each pair through MyEvent, while the *All runs poll on
 * the caller's thread and append to relList1 directly.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.Media;
using System.Management;
namespace xenSTAT
{
    /// <summary>
    /// One instance owns at most one open port at a time. Each open by name first closes the
    /// current port and builds a new SerialPort, so a parameter setter, isOpen or a run that
    /// reopens ends any exchange in progress on the old port.
    /// </summary>
    public class IOContrl
    {
        /// <summary>
        /// Replaced by a new object on each open by name. After a failed open or run it becomes a
        /// default SerialPort with no port settings and no DataReceived handler, so a saved
        /// reference can point to a closed, discarded object.
        /// </summary>
        SerialPort _serialPort = new SerialPort();
        StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Keeps received bytes across reads until they make a whole frame, since a frame can
        /// arrive split over several DataReceived events. Whole 14-byte frames are cut from the
        /// front. The buffer is cleared after a status frame and before each setter returns.
        /// </summary>
        List<byte> _receiveList = new List<byte>();
        /// <summary>
        /// The vol and cur of the latest decoded data frame, or null after a frame fails to decode.
        /// GetReturnValue also points it at the newest stored row.
        /// </summary>
        double[] relValue = new double[2];
        /// <summary>
        /// Rows of [vol, cur], one per data frame. storeValue adds them in event runs and
        /// ReceiveDataToList adds them in polling runs. Only the parameterless Run methods clear
        /// it.
        /// </summary>
        public List<double[]> relList1 = new List<double[]>();
        public delegate void rfhander();
        /// <summary>
        /// Raised only from raiseTestRunProcess, which RunCV2 subscribes to MyEvent. It fires once
        /// per data frame and once more for the closing status frame, on the port's event thread
        /// while locker is held.
        /// </summary>
        public event rfhander OnTestRunProcess;
        /// <summary>
        /// Set true when a status frame has 'S', 'T', 'U' or 'W' in byte 5. Both receive methods
        /// reset it to false at the start of every read, so it only tells whether the most recent
        /// read saw an end frame.
        /// </summary>
        public bool isTestEnd;
        public bool _isOpen
        {
            get
            {
                if (_serialPort != null && _serialPort.IsOpen)
                    return true;
                else
                    return false;
            }
        }
        /// <summary>
        /// Probes by opening the first matching port without the parser, noting whether it opened,
        /// and closing it again. Either way any port in use is closed first or at the end, so
        /// reading this during a run stops that run's data.
        /// </summary>
        public bool isOpen
        {
            get
            {
                autoLinkWithoutHandler();
                bool opened = _isOpen;
                XClose();
                return opened;
            }
        }
        /// <summary>
        /// Returns the relValue array itself. ReceiveData assigns a new array, or null, for each
        /// frame instead of writing into the old one, so an array a caller already holds is not
        /// changed later.
        /// </summary>
        public double[] returnValue
        {
            get
            {
                return relValue;
            }
        }
        /// <summary>
        /// The outer array is new, but each row is the same double[] that relList1 holds.
        /// </summary>
        public double[][] getReturnList()
        {
            return relList1.ToArray();
        }
        /// <summary>
        /// Reopens the current port object with whatever settings it already has. On failure the
        /// object is swapped for a default SerialPort and the result is false.
        /// </summary>
        private bool XOpen()
        {
            try
            {
                if (_serialPort != null)
                {
                    //当前串口是开启状态时，关闭（为后续打开扫清障碍）
                    if (_serialPort.IsOpen == true)
                    {
                        XClose();
                    }
                    _serialPort.Open();
                }

            }
            catch (Exception ex)
            {
                _serialPort = new SerialPort();
                SystemSounds.Beep.Play();
            }
            return _isOpen;
        }
        /// <summary>
        /// Each call closes the port in use and creates a new SerialPort object. Only a port that
        /// opens without an exception is kept.
        /// </summary>
        private bool Xopen(string com)
        {
            // Closing first releases the port before the object is replaced; the old object is not
            // disposed and would otherwise stay open with its handler attached.
            XClose();
            _serialPort = new SerialPort();
            _serialPort.PortName = com;
            _serialPort.BaudRate = 9600;
            _serialPort.StopBits = StopBits.One;
            _serialPort.Parity = Parity.None;
            // With this handler attached, incoming bytes are parsed by ReceiveData on the port's
            // event thread. The setters and *All runs use XopenWithoutHandler instead, so they can
            // read replies themselves.
            _serialPort.DataReceived += _serialPort_DataReceived;

            try
            {
                if (_serialPort != null)
                {
                    //当前串口是开启状态时，关闭（为后续打开扫清障碍）
                    if (_serialPort.IsOpen == true)
                    {
                        XClose();
                    }
                    _serialPort.Open();
                }

            }
            catch (Exception ex)
            {
                // A failed Open leaves a fresh default SerialPort, so _isOpen returns false. The
                // caller learns of the failure only through the return value and a beep.
                _serialPort = new SerialPort();
                SystemSounds.Beep.Play();
            }
            return _isOpen;
        }
        /// <summary>
        /// Same settings as Xopen but without DataReceived, so bytes wait in the driver buffer
        /// until BytesToRead and Read are called directly.
        /// </summary>
        private bool XopenWithoutHandler(string com)
        {
            XClose();
            _serialPort = new SerialPort();
            _serialPort.PortName = com;
            _serialPort.BaudRate = 9600;
            _serialPort.StopBits = StopBits.One;
            _serialPort.Parity = Parity.None;

            try
            {
                if (_serialPort != null)
                {
                    //当前串口是开启状态时，关闭（为后续打开扫清障碍）
                    if (_serialPort.IsOpen == true)
                    {
                        XClose();
                    }
                    _serialPort.Open();
                }

            }
            catch (Exception ex)
            {
                _serialPort = new SerialPort();
                SystemSounds.Beep.Play();
            }
            return _isOpen;
        }
        /// <summary>
        /// Closes only an open port and keeps the object, so it does nothing when no port is open,
        /// and XOpen can reopen the same object.
        /// </summary>
        private void XClose()
        {
            if (_isOpen)
            {
                _serialPort.Close();
            }
        }
        /// <summary>
        /// Runs on the port's event thread, not the caller's. The 100 ms pause lets more of a burst
        /// arrive so ReceiveData mostly sees whole frames; a partial frame waits in _receiveList
        /// for the next event.
        /// </summary>
        private void _serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            Thread.Sleep(100);

            ReceiveData();
        }

        /// <summary>
        /// Checks and decodes one 14-byte data frame. Byte 2 must be 0x0C, byte 4 must be 0x23, and
        /// byte 3 must match the checksum. A bad header, a wrong checksum or a byte 5 outside 0x40
        /// to 0x43 gives null.
        /// </summary>
        private double[] dataprocess(byte[] data_bytes)
        {
            //数据校验
            if (data_bytes[0] == 0xff && data_bytes[1] == 0xfe && data_bytes[2] == 0x0c && data_bytes[4] == 0x23)
            {

                // The checksum is the low byte of the sum of byte 2 and bytes 4 to 13, with byte 3
                // itself left out. For example, a sum of 0x1A5 is masked to 0xA5, which must then
                // equal byte 3.
                int sum = data_bytes[2] + data_bytes[4] + data_bytes[5] +
                            data_bytes[6] + data_bytes[7] + data_bytes[8] +
                            data_bytes[9] + data_bytes[10] + data_bytes[11] +
                            data_bytes[12] + data_bytes[13];

                sum = sum & 0xff;
                if (data_bytes[3] == sum)
                {

                    double vol;
                    double cur;
                    // Codes 0x40 to 0x43 all decode the same way; any other code falls through to
                    // return null.
                    switch (data_bytes[5])
                    {
                        case 0x40:
                            {
                                //当前恒电位仪电位(不含) 当前恒电位仪电流(不含)参比电压 辅助电压 辅助电流
                                vol = (data_bytes[8] * 256 + data_bytes[9]) * ((data_bytes[7] & 0x01) == 0x01 ? -1 : 1);
                                cur = (data_bytes[10] * 256 + data_bytes[11]) * ((data_bytes[7] & 0x02) == 0x02 ? -1 : 1);
                                // Example: byte 7 = 0x01, bytes 8-9 = 0x01 0x2C (300), bytes 10-11
                                // = 0x00 0x96 (150) and byte 6 = 2 give vol = -300 / 10 = -30.0
                                // and cur = 150 / 10^2 = 1.5. Bit 0 of byte 7 signs vol and bit 1
                                // signs cur.
                                return new double[2] { vol / 10, cur / Math.Pow(10, data_bytes[6]) };
                            }
                        case 0x41:
                            {
                                //当前恒电位仪电位(不含) 当前恒电位仪电流(不含)参比电压 辅助电压 辅助电流
                                vol = (data_bytes[8] * 256 + data_bytes[9]) * ((data_bytes[7] & 0x01) == 0x01 ? -1 : 1);
                                cur = (data_bytes[10] * 256 + data_bytes[11]) * ((data_bytes[7] & 0x02) == 0x02 ? -1 : 1);
                                return new double[2] { vol / 10, cur / Math.Pow(10, data_bytes[6]) };
                            }
                        case 0x42:
                            {
                                //当前恒电位仪电位(不含) 当前恒电位仪电流(不含)参比电压 辅助电压 辅助电流
                                vol = (data_bytes[8] * 256 + data_bytes[9]) * ((data_bytes[7] & 0x01) == 0x01 ? -1 : 1);
                                cur = (data_bytes[10] * 256 + data_bytes[11]) * ((data_bytes[7] & 0x02) == 0x02 ? -1 : 1);
                                return new double[2] { vol / 10, cur / Math.Pow(10, data_bytes[6]) };
                            }
                        case 0x43:
                            {
                                //当前恒电位仪电位(不含) 当前恒电位仪电流(不含)参比电压 辅助电压 辅助电流
                                vol = (data_bytes[8] * 256 + data_bytes[9]) * ((data_bytes[7] & 0x01) == 0x01 ? -1 : 1);
                                cur = (data_bytes[10] * 256 + data_bytes[11]) * ((data_bytes[7] & 0x02) == 0x02 ? -1 : 1);
                                return new double[2] { vol / 10, cur / Math.Pow(10, data_bytes[6]) };
                            }

                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Static, so every instance shares one lock. Monitor locks are reentrant, which lets
        /// storeValue and raiseTestRunProcess take it again while ReceiveData already holds it on
        /// the same thread.
        /// </summary>
        private static object locker = new object();
        /// <summary>
        /// Parses whatever the event delivered. A status frame ends the run by closing the port and
        /// emptying MyEvent; data frames are decoded one by one, with MyEvent raised after each.
        /// </summary>
        private void ReceiveData()
        {
            // The event thread shares the receive buffer and relValue with storeValue and
            // GetReturnValue, so all of them lock on the same static object.
            lock (locker)
            {
                // Reads every byte pending now and appends them after any partial frame kept from
                // earlier events.
                int n = _serialPort.BytesToRead;
                byte[] buf = new byte[n];
                isTestEnd = false;
                _serialPort.Read(buf, 0, n);

                _receiveList.AddRange(buf);
                n = _receiveList.Count;
                buf = _receiveList.ToArray();
                sb.Clear();
                // Fewer than 6 bytes cannot hold even a status frame, so they stay buffered for
                // the next event.
                if (n < 6)
                {
                    return;
                }
                else
                {
                    // A lone 6-byte status frame with no data before it ends the test at once.
                    // Whatever its status byte, the port and buffer are reset and the handlers get
                    // the end notice, as after data frames below.
                    if (n == 6 && buf[2] == 0x04)
                    {
                        if (buf[2] != 0x04)
                        {
                            return;
                        }
                        if (buf[5] == 'S')
                        {
                            isTestEnd = true;
                        }
                        if (buf[5] == 'T')
                        {
                            isTestEnd = true;
                        }
                        if (buf[5] == 'U')
                        {
                            isTestEnd = true;
                        }
                        if (buf[5] == 'W')
                        {
                            isTestEnd = true;
                        }
                        EventHandler handlers = MyEvent;
                        MyEvent = null;

                        XClose();
                        _receiveList.Clear();
                        if (handlers != null)
                            handlers(new object(), new EventArgs());
                        return;
                    }
                }

                // Between 6 and 13 bytes that are not a lone status frame stay buffered until a
                // whole 14-byte data frame can be cut.
                if (n < 14)
                {
                    return;
                }
                if (n >= 14)
                {
                    // Example: 20 buffered bytes, one data frame plus a status frame, run the loop
                    // once and leave n = 6, which the status check below then takes. 34 bytes run
                    // it twice and also leave 6.
                    while (n > 14)
                    {
                        byte[] buf2 = new byte[14];
                        for (int i = 0; i < 14; i++)
                        {
                            buf2[i] = _receiveList[i];
                        }
                        _receiveList.RemoveRange(0, 14);

                        // dataprocess returns null for a bad frame, so relValue can become null
                        // here. Handlers that read returnValue will then see null.
                        relValue = dataprocess(buf2);
                        n = n - 14;
                        // A handler that throws only causes a beep. The loop goes on to the next
                        // frame, and the exception is not passed on.
                        try
                        {
                            // Handlers run inside the lock on the event thread, so a slow handler
                            // delays the next parse and makes GetReturnValue wait on other
                            // threads.
                            if (MyEvent != null)
                                MyEvent(new object(), new EventArgs());
                        }
                        catch (Exception ex)
                        {
                            SystemSounds.Beep.Play();
                        }
                    }
                    // After the data frames, a 6-byte frame whose third byte is 0x04 is a status
                    // reply. 'S', 'T', 'U' or 'W' in byte 5 marks the end of the test. The port and
                    // buffer are reset, and the handlers are then raised once more.
                    if (_receiveList.Count == 6 && _receiveList[2] == 0x04)
                    {
                        buf = _receiveList.ToArray();
                        if (buf[5] == 'S')
                        {
                            isTestEnd = true;
                        }
                        if (buf[5] == 'T')
                        {
                            isTestEnd = true;
                        }
                        if (buf[5] == 'U')
                        {
                            isTestEnd = true;
                        }
                        if (buf[5] == 'W')
                        {
                            isTestEnd = true;
                        }
                        // The subscribers are dropped and the port is closed before the end notice,
                        // so a later run, even one started from the notice, keeps its own handler
                        // and port.
                        EventHandler handlers = MyEvent;
                        MyEvent = null;
                        
                        XClose();

                        _receiveList.Clear();
                        if (handlers != null)
                            handlers(new object(), new EventArgs());
                    }
                }
            }
            

        }
        /// <summary>
        /// Polling twin of ReceiveData, called from the *All loops on the caller's thread without
        /// taking locker. It parses the same frames but appends each decoded pair to relList1,
        /// raises MyEvent only for the closing status frame, and leaves the port open.
        /// </summary>
        private void ReceiveDataToList()
        {

            // BytesToRead throws when no port is open; the *All methods' catch turns that into a
            // beep and a port reset.
            int n = _serialPort.BytesToRead;
            byte[] buf = new byte[n];
            isTestEnd = false;
            _serialPort.Read(buf, 0, n);

            _receiveList.AddRange(buf);
            n = _receiveList.Count;
            buf = _receiveList.ToArray();
            sb.Clear();
            if (n < 6)
            {
                return;
            }
            else
            {
                if (n == 6 && buf[2] == 0x04)
                {
                    if (buf[2] != 0x04)
                    {
                        return;
                    }
                    if (buf[5] == 'S')
                    {
                        isTestEnd = true;
                    }
                    if (buf[5] == 'T')
                    {
                        isTestEnd = true;
                    }
                    if (buf[5] == 'U')
                    {
                        isTestEnd = true;
                    }
                    if (buf[5] == 'W')
                    {
                        isTestEnd = true;
                    }

                    // Unlike ReceiveData, the port is not closed here. The polling loop in the
                    // *All methods closes it after it sees isTestEnd.
                    _receiveList.Clear();
                }
            }

            // Same waiting rule as ReceiveData: with fewer than 14 bytes, nothing is decoded.
            if (n < 14)
            {
                return;
            }
            if (n >= 14)
            {
                // Frames are cut 14 bytes at a time from the front, as in ReceiveData, and a
                // 6-byte status frame left over is checked after the loop.
                while (n > 14)
                {
                    byte[] buf2 = new byte[14];
                    for (int i = 0; i < 14; i++)
                    {
                        buf2[i] = _receiveList[i];
                    }
                    _receiveList.RemoveRange(0, 14);

                    relValue = dataprocess(buf2);
                    n = n - 14;
                    // Only relList1 is filled here; no handler is called per frame. A frame that
                    // fails to decode leaves relValue null, and the copy then throws.
                    relList1.Add(new double[] { relValue[0], relValue[1] });
                }
                if (_receiveList.Count == 6 && _receiveList[2] == 0x04)
                {
                    buf = _receiveList.ToArray();
                    if (buf[5] == 'S')
                    {
                        isTestEnd = true;
                    }
                    if (buf[5] == 'T')
                    {
                        isTestEnd = true;
                    }
                    if (buf[5] == 'U')
                    {
                        isTestEnd = true;
                    }
                    if (buf[5] == 'W')
                    {
                        isTestEnd = true;
                    }
                    // Here the current subscribers are raised before MyEvent is nulled, so
                    // handlers left over from an event-style run still get this end notice.
                    if (MyEvent != null)
                        MyEvent(new object(), new EventArgs());
                    
                    MyEvent = null;

                    _receiveList.Clear();
                }
            }

        }
        /// <summary>
        /// Event-style run with a caller's handler. It opens the port with the DataReceived parser,
        /// adds func to MyEvent, sends the CV start frame and returns at once. func is then called
        /// on the port's event thread for every data frame and once for the end status frame, and
        /// can read returnValue for the pair.
        /// </summary>
        public void RunCV(EventHandler func)
        {
            try
            {
                isTestEnd = false;
                
                // autoLink closes and reopens whenever a device matches. If none matches, nothing
                // is opened and no frame is sent, but func still gets subscribed on the next line.
                autoLink();
                // Each call adds func again. MyEvent is emptied only by an end status frame, so
                // two calls before one arrives make func run twice per frame.
                MyEvent += func;
                
                
                if (_isOpen)
                {
                    // Byte 3 is the low byte of the sum of byte 2, byte 4 and byte 5: 0x04 + 0x23
                    // + 0xB0 = 0xD7. The SWV, IT and DPV start frames follow the same rule.
                    _serialPort.Write(new byte[] { 0xFF, 0xFE, 0x04, 0xd7, 0x23, 0xB0 }, 0, 6);
                }
            }
            catch (Exception ex)
            {
                // Any exception swaps in a default SerialPort and beeps. It is not rethrown, so
                // the caller cannot tell a failed start from a started run.
                _serialPort = new SerialPort();
                SystemSounds.Beep.Play();
            }
        }
        /// <summary>
        /// Emptied by each end status frame, so a new run must subscribe its handler again.
        /// </summary>
        public event EventHandler MyEvent;

        /// <summary>
        /// Like RunCV(func), but each MyEvent raise goes to OnTestRunProcess through
        /// raiseTestRunProcess.
        /// </summary>
        public void RunCV2()
        {
            try
            {
                isTestEnd = false;
                
                autoLink();
                // raiseTestRunProcess throws if nothing has subscribed to OnTestRunProcess.
                MyEvent += raiseTestRunProcess;
                
                if (_isOpen)
                {
                    _serialPort.Write(new byte[] { 0xFF, 0xFE, 0x04, 0xd7, 0x23, 0xB0 }, 0, 6);
                }
            }
            catch (Exception ex)
            {
                _serialPort = new SerialPort();
                SystemSounds.Beep.Play();
            }
        }
        /// <summary>
        /// Handler used by the parameterless runs; it copies the latest pair into a new row. If
        /// relValue is null after a bad frame, the copy throws and ReceiveData's per-frame catch
        /// beeps.
        /// </summary>
        private void storeValue(object obj , EventArgs e)
        {
            lock(locker)
            {
                // On the end notice, isTestEnd is already true for 'S', 'T', 'U' or 'W', so no
                // extra row is added for that notice.
                if (isTestEnd)
                    return;
                relList1.Add(new double[] { relValue[0], relValue[1] });
            }
            
        }

        /// <summary>
        /// Subscribers run with locker held, so other threads calling GetReturnValue wait until
        /// they return.
        /// </summary>
        private void raiseTestRunProcess(object obj, EventArgs e)
        {
            lock (locker)
            {
                OnTestRunProcess();
            }
        }
        /// <summary>
        /// Static, so the count of rows already reported is shared by every instance. The
        /// parameterless Run methods reset it together with relList1.
        /// </summary>
        static int rvNum = 0;
        /// <summary>
        /// Tells whether relList1 has grown since the last true result and, if so, points relValue
        /// at the newest row for returnValue to read. Rows in between are skipped: if the list grew
        /// from 3 to 7 rows, one call returns true with the row at index 6, and the next returns
        /// false until another row arrives.
        /// </summary>
        public bool GetReturnValue()
        {
            lock (locker)
            {
                if (rvNum < relList1.Count)
                {
                    rvNum = relList1.Count;
                    relValue = relList1[relList1.Count - 1];
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Blocking run. It opens the port without the parser, sends the CV start frame, and polls
        /// every 10 ms on the caller's thread until an end status frame, filling relList1 directly.
        /// relList1 and rvNum are not cleared, so new rows follow any already there.
        /// </summary>
        public void RunCVAll()
        {
            try
            {
                isTestEnd = false;



                autoLinkWithoutHandler();

                if (_isOpen)
                {
                    _serialPort.Write(new byte[] { 0xFF, 0xFE, 0x04, 0xd7, 0x23, 0xB0 }, 0, 6);
                }
                // The loop has no timeout: it ends only when a read sees an end frame or something
                // throws.
                while (true)
                {
                    Thread.Sleep(10);
                    // isTestEnd is reset at the start of each ReceiveDataToList call, so it has to
                    // be checked right after the call that read the end frame, as here.
                    ReceiveDataToList();
                    
                    if (isTestEnd)
                    {
                        break;
                    }
                      
                }
                Thread.Sleep(100);
                
                XClose();

            }
            catch (Exception ex)
            {
                // On any exception the port is closed and replaced with a default one, and the
                // rows read so far stay in relList1.
                XClose();
                _serialPort = new SerialPort();
                SystemSounds.Beep.Play();
            }
        }
        /// <summary>
        /// Same as RunCV() except that it always reopens through autoLink, even when a port is
        /// already open.
        /// </summary>
        public void RunCV_old()
        {
            try
            {
                isTestEnd = false;
                relList1.Clear();
                rvNum = 0;

                autoLink();
                MyEvent += storeValue;

                if (_isOpen)
                {
                    _serialPort.Write(new byte[] { 0xFF, 0xFE, 0x04, 0xd7, 0x23, 0xB0 }, 0, 6);
                }
            }
            catch (Exception ex)
            {
                _serialPort = new SerialPort();
                SystemSounds.Beep.Play();
            }
        }


        /// <summary>
        /// Non-blocking run that collects rows. It clears relList1 and rvNum, subscribes storeValue
        /// and sends the CV start frame. Callers then poll GetReturnValue or read getReturnList as
        /// rows arrive on the event thread.
        /// </summary>
        public void RunCV()
        {
            try
            {
                isTestEnd = false;
                relList1.Clear();
                rvNum = 0;
                // An open port is reused as it is, with its buffered bytes and handler; only a
                // closed port makes autoLink search and reopen.
                if (!_isOpen)
                    autoLink();
                // Like func in RunCV(func), storeValue is added on every call, so two calls before
                // an end frame store each pair twice.
                MyEvent += storeValue;
                if (_isOpen)
                {
                    _serialPort.Write(new byte[] { 0xFF, 0xFE, 0x04, 0xd7, 0x23, 0xB0 }, 0, 6);
                }
            }
            catch (Exception ex)
            {
                _serialPort = new SerialPort();
                SystemSounds.Beep.Play();
            }
        }

        /// <summary>
        /// Same flow as RunCV(func) with the SWV start frame, whose checksum is 0x04 + 0x23 + 0xB1
        /// = 0xD8.
        /// </summary>
        public void RunSWV(EventHandler func)
        {
            try
            {
                isTestEnd = false;

                autoLink();
                MyEvent += func;

                if (_isOpen)
                {
                    _serialPort.Write(new byte[] { 0xFF, 0xFE, 0x04, 0xD8, 0x23, 0xB1 }, 0, 6);
                }
            }
            catch (Exception ex)
            {
                _serialPort = new SerialPort();
                SystemSounds.Beep.Play();
            }
        }
        /// <summary>
        /// Blocking counterpart with the SWV start frame; the loop, the missing timeout and the
        /// relList1 handling are as in RunCVAll.
        /// </summary>
        public void RunSWVAll()
        {
            try
            {
                isTestEnd = false;



                autoLinkWithoutHandler();

                if (_isOpen)
                {
                    _serialPort.Write(new byte[] { 0xFF, 0xFE, 0x04, 0xD8, 0x23, 0xB1 }, 0, 6);
                }
                while (true)
                {
                    Thread.Sleep(10);
                    ReceiveDataToList();

                    if (isTestEnd)
                    {
                        break;
                    }

                }
                Thread.Sleep(100);

                XClose();

            }
            catch (Exception ex)
            {
                XClose();
                _serialPort = new SerialPort();
                SystemSounds.Beep.Play();
            }
        }

        /// <summary>
        /// Same as RunCV() with the SWV start frame.
        /// </summary>
        public void RunSWV()
        {
            try
            {
                isTestEnd = false;
                relList1.Clear();
                rvNum = 0;
                if (!_isOpen)
                autoLink();
                MyEvent += storeValue;
                if (_isOpen)
                {
                    _serialPort.Write(new byte[] { 0xFF, 0xFE, 0x04, 0xd8, 0x23, 0xB1 }, 0, 6);
                }
            }
            catch (Exception ex)
            {
                _serialPort = new SerialPort();
                SystemSounds.Beep.Play();
            }
        }

        /// <summary>
        /// Same flow as RunCV(func) with the IT start frame, whose checksum is 0x04 + 0x23 + 0xB2 =
        /// 0xD9.
        /// </summary>
        public void RunIT(EventHandler func)
        {
            try
            {
                isTestEnd = false;

                autoLink();
                MyEvent += func;

                if (_isOpen)
                {
                    _serialPort.Write(new byte[] { 0xFF, 0xFE, 0x04, 0xD9, 0x23, 0xB2 }, 0, 6);
                }
            }
            catch (Exception ex)
            {
                _serialPort = new SerialPort();
                SystemSounds.Beep.Play();
            }
        }
        /// <summary>
        /// Blocking counterpart with the IT start frame; it behaves as RunCVAll does.
        /// </summary>
        public void RunITAll()
        {
            try
            {
                isTestEnd = false;



                autoLinkWithoutHandler();

                if (_isOpen)
                {
                    _serialPort.Write(new byte[] { 0xFF, 0xFE, 0x04, 0xD9, 0x23, 0xB2 }, 0, 6);
                }
                while (true)
                {
                    Thread.Sleep(10);
                    ReceiveDataToList();

                    if (isTestEnd)
                    {
                        break;
                    }

                }
                Thread.Sleep(100);

                XClose();

            }
            catch (Exception ex)
            {
                XClose();
                _serialPort = new SerialPort();
                SystemSounds.Beep.Play();
            }
        }


        /// <summary>
        /// Same as RunCV() with the IT start frame.
        /// </summary>
        public void RunIT()
        {
            try
            {
                isTestEnd = false;
                relList1.Clear();
                rvNum = 0;
                if (!_isOpen)
                    autoLink();
                MyEvent += storeValue;
                if (_isOpen)
                {
                    _serialPort.Write(new byte[] { 0xFF, 0xFE, 0x04, 0xD9, 0x23, 0xB2 }, 0, 6);
                }
            }
            catch (Exception ex)
            {
                _serialPort = new SerialPort();
                SystemSounds.Beep.Play();
            }
        }

        /// <summary>
        /// Same flow as RunCV(func) with the DPV start frame, whose checksum is 0x04 + 0x23 + 0xB3
        /// = 0xDA.
        /// </summary>
        public void RunDPV(EventHandler func)
        {
            try
            {
                isTestEnd = false;

                autoLink();
                MyEvent +=func;

                if (_isOpen)
                {
                    _serialPort.Write(new byte[] { 0xFF, 0xFE, 0x04, 0xda, 0x23, 0xB3 }, 0, 6);
                }
            }
            catch (Exception ex)
            {
                _serialPort = new SerialPort();
                SystemSounds.Beep.Play();
            }
        }
        /// <summary>
        /// Blocking counterpart with the DPV start frame; it behaves as RunCVAll does.
        /// </summary>
        public void RunDPVAll()
        {
            try
            {
                isTestEnd = false;



                autoLinkWithoutHandler();

                if (_isOpen)
                {
                    _serialPort.Write(new byte[] { 0xFF, 0xFE, 0x04, 0xda, 0x23, 0xB3 }, 0, 6);
                }
                while (true)
                {
                    Thread.Sleep(10);
                    ReceiveDataToList();

                    if (isTestEnd)
                    {
                        break;
                    }

                }
                Thread.Sleep(100);

                XClose();

            }
            catch (Exception ex)
            {
                XClose();
                _serialPort = new SerialPort();
                SystemSounds.Beep.Play();
            }
        }


        /// <summary>
        /// Same as RunCV() with the DPV start frame.
        /// </summary>
        public void RunDPV()
        {
            try
            {
                isTestEnd = false;
                relList1.Clear();
                rvNum = 0;

                if (!_isOpen)
                    autoLink();
                MyEvent += storeValue;
                if (_isOpen)
                {
                    _serialPort.Write(new byte[] { 0xFF, 0xFE, 0x04, 0xda, 0x23, 0xB3 }, 0, 6);
                }
            }
            catch (Exception ex)
            {
                _serialPort = new SerialPort();
                SystemSounds.Beep.Play();
            }
        }




        /// <summary>
        /// Scans plug-and-play devices through WMI and returns the port name of the first one whose
        /// Name contains "(COM" and the marker word checked below, or null when none matches. The
        /// text between the first '(' and the last character is taken: for the name "Device
        /// (COM3)", '(' is at index 7, so Substring(8, 13 - 7 - 2) gives "COM3".
        /// </summary>
        public string comName
        {
            get
            {
                using (var searcher = new ManagementObjectSearcher("select * from Win32_PnPEntity"))
                {
                    foreach (var hardInfo in searcher.Get())
                    {
                        if (hardInfo.Properties["Name"].Value != null)
                        {

                            if (hardInfo.Properties["Name"].Value.ToString().Contains("(COM"))
                            {
                                string str_PortName = hardInfo.Properties["Name"].Value.ToString();
                                // The Manufacturer value is read but not used.
                                string str_PortMade = hardInfo.Properties["Manufacturer"].Value?.ToString();

                                if (str_PortName.Contains("Arduino"))
                                {
                                    int temp_index;

                                   
                                    temp_index = str_PortName.IndexOf('(');
                                    string str_description = str_PortName.Substring(0, temp_index);//端口功能
                                    string str_portNum = str_PortName.Substring(temp_index + 1, str_PortName.Length - temp_index - 2);//端口具体名称

                                    return str_portNum;
                                }

                            }
                        }
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Same search as comName, but returns the text before the first '(', trailing space
        /// included: "Device (COM3)" gives "Device ".
        /// </summary>
        public string comDes
        {
            get
            {
                using (var searcher = new ManagementObjectSearcher("select * from Win32_PnPEntity"))
                {
                    foreach (var hardInfo in searcher.Get())
                    {
                        if (hardInfo.Properties["Name"].Value != null)
                        {

                            if (hardInfo.Properties["Name"].Value.ToString().Contains("(COM"))
                            {
                                string str_PortName = hardInfo.Properties["Name"].Value.ToString();
                                string str_PortMade = hardInfo.Properties["Manufacturer"].Value?.ToString();

                                if (str_PortName.Contains("Arduino"))
                                {
                                    int temp_index;

                                   
                                    temp_index = str_PortName.IndexOf('(');
                                    string str_description = str_PortName.Substring(0, temp_index);//端口功能
                                    string str_portNum = str_PortName.Substring(temp_index + 1, str_PortName.Length - temp_index - 2);//端口具体名称

                                    return str_description;
                                }

                            }
                        }
                    }
                }

                return null;
            }
        }



        /// <summary>
        /// Finds the device the same way as comName and opens it with the DataReceived parser
        /// through Xopen. When no device matches, it returns false and leaves the current port
        /// alone.
        /// </summary>
        private bool autoLink()
        {
            //遍历本机计算机
            using (var searcher = new ManagementObjectSearcher("select * from Win32_PnPEntity"))
            {
                foreach (var hardInfo in searcher.Get())
                {
                    if (hardInfo.Properties["Name"].Value != null)
                    {

                        if (hardInfo.Properties["Name"].Value.ToString().Contains("(COM"))
                        {
                            string str_PortName = hardInfo.Properties["Name"].Value.ToString();
                            string str_PortMade = hardInfo.Properties["Manufacturer"].Value?.ToString();

                            if (str_PortName.Contains("Arduino"))
                            {
                                int temp_index;

                                temp_index = str_PortName.IndexOf('(');
                                string str_description = str_PortName.Substring(0, temp_index);//端口功能
                                string str_portNum = str_PortName.Substring(temp_index + 1, str_PortName.Length - temp_index - 2);//端口具体名称

                                return Xopen(str_portNum);
                            }

                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same search, but opens through XopenWithoutHandler so that replies stay in the driver
        /// buffer for direct reads.
        /// </summary>
        private bool autoLinkWithoutHandler()
        {
            //遍历本机计算机
            using (var searcher = new ManagementObjectSearcher("select * from Win32_PnPEntity"))
            {
                foreach (var hardInfo in searcher.Get())
                {
                    if (hardInfo.Properties["Name"].Value != null)
                    {

                        if (hardInfo.Properties["Name"].Value.ToString().Contains("(COM"))
                        {
                            string str_PortName = hardInfo.Properties["Name"].Value.ToString();
                            string str_PortMade = hardInfo.Properties["Manufacturer"].Value?.ToString();

                            if (str_PortName.Contains("Arduino"))
                            {
                                int temp_index;

                                temp_index = str_PortName.IndexOf('(');
                                string str_description = str_PortName.Substring(0, temp_index);//端口功能
                                string str_portNum = str_PortName.Substring(temp_index + 1, str_PortName.Length - temp_index - 2);//端口具体名称

                                return XopenWithoutHandler(str_portNum);
                            }

                        }
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Builds a 20-byte parameter frame. It holds the header FF FE 12, the checksum in byte 3,
        /// 0x23 in byte 4, the command code in byte 5, sign bits in byte 7, and six 16-bit
        /// high-byte-first magnitudes in bytes 8 to 19.
        /// </summary>
        private byte[] generateDataFrame(byte cmdCode, int[] data)
        {
            var temp = new byte[20];
            // Any other count returns a frame of 20 zero bytes; the setters here always pass six
            // values.
            if (data.Length != 6)
                return temp;
            temp[0] = 0xff;
            temp[1] = 0xfe;
            temp[2] = 0x12;
            temp[4] = 0x23;
            temp[5] = cmdCode;
            temp[6] = 0x00;
            temp[7] = 0x00;
            for (int i = 0; i < 6; i++)
            {
                int temp_value = data[i];
                if (temp_value < 0)
                {
                    temp_value = -temp_value;
                    // Bit i of byte 7 marks data[i] as negative, and only the magnitude goes into
                    // the value bytes. Example: data[2] = -500 sets bit 2, so byte 7 = 0x04, and
                    // writes 0x01 0xF4 into bytes 12 and 13.
                    temp[7] |= (byte)(1 << i);
                }
                // Only the low 16 bits of the magnitude fit. For example, 70000 goes out as 0x11
                // 0x70, which reads back as 17 * 256 + 112 = 4464.
                temp[8 + 2 * i] = (byte)(temp_value >> 8);
                temp[9 + 2 * i] = (byte)(temp_value & 0xff);


            }
            // The cast keeps the low byte of the sum of byte 2 and bytes 4 to 19, the same rule
            // dataprocess checks on 14-byte frames. Byte 3 is still 0 while it is summed.
            temp[3] = (byte)(temp[2] + temp[4] + temp[5] + temp[6] + temp[7] + temp[8] + temp[9] + temp[10] +
                    temp[11] + temp[12] + temp[13] + temp[14] + temp[15] + temp[16] + temp[17] + temp[18] + temp[19]);
            return temp;
        }

        /// <summary>
        /// Sends the CV parameters and waits for the device's reply. It opens the first matching
        /// port without the parser, which closes any port in use. It writes an 0xA0 frame with the
        /// six scan values and an 0xA1 frame carrying Rtial in its first slot, then reads what
        /// arrived after 100 ms. Write or Read exceptions are not caught.
        /// </summary>
        public bool setCVParameters(int initE, int highR, int lowE, int scanR, int segments, int step, int Rtial)
        {
            autoLinkWithoutHandler();
            if (_isOpen)
            {
                var temp = new int[] { initE, highR, lowE, scanR, segments, step };

                var temp1 = new int[] {Rtial, 0, 0, 0, 0, 0 };
                _serialPort.Write(generateDataFrame(0xA0, temp), 0, 20);
                
                _serialPort.Write(generateDataFrame(0xA1, temp1), 0, 20);
            }
            else
            {
                XClose();
                _receiveList.Clear();
                return false;
            }
            // There is a single 100 ms wait with no retry, so a reply that comes later, or only in
            // part by then, ends in false.
            Thread.Sleep(100);
            int n = _serialPort.BytesToRead;
            byte[] buf = new byte[n];
            _serialPort.Read(buf, 0, n);
            if (  n < 6)
            {
                XClose();
                _receiveList.Clear();
                return false;
            }
            {
                // Only a reply of exactly 6 bytes with 0x04 in byte 2 and 'P' in byte 5 gives
                // true. Extra bytes, such as a second reply, make n differ from 6.
                if (n == 6 && buf[2] == 0x04)
                {
                    if (buf[2] != 0x04)
                    {
                        XClose();
                        _receiveList.Clear();
                        return false;
                    }
                    //p --ok
                    if (buf[5] =='P')
                    {
                        XClose();
                        _receiveList.Clear();
                        return true;
                    }
                }
            }
            XClose();
            _receiveList.Clear();
            return false;
        }
        /// <summary>
        /// Same exchange as setCVParameters with frames 0xA2 (six values) and 0xA3 (Rtial first).
        /// Success needs 'Q' in byte 5 of the reply.
        /// </summary>
        public bool setSWVParameters(int initE, int finalE, int incrE, int ampltd, int freq, int sampleW, int Rtial)
        {
            autoLinkWithoutHandler();
            if (_isOpen)
            {
                var temp = new int[] { initE, finalE, incrE, ampltd, freq, sampleW };
                var temp1 = new int[] { Rtial, 0, 0, 0, 0, 0 };
                _serialPort.Write(generateDataFrame(0xA2, temp), 0, 20);
                _serialPort.Write(generateDataFrame(0xA3, temp1), 0, 20);
            }
            else
            {
                XClose();
                _receiveList.Clear();
                return false;
            }
            Thread.Sleep(100);
            int n = _serialPort.BytesToRead;
            byte[] buf = new byte[n];
            _serialPort.Read(buf, 0, n);
            if (n < 6)
            {
                XClose();
                _receiveList.Clear();
                return false;
            }
            {
                if (n == 6 && buf[2] == 0x04)
                {
                    if (buf[2] != 0x04)
                    {
                        XClose();
                        _receiveList.Clear();
                        return false;
                    }
                    if (buf[5] == 'Q')
                    {
                        XClose();

                        _receiveList.Clear();
                        return true;
                    }
                }
            }
            XClose();
            _receiveList.Clear();
            return false;
        }
        /// <summary>
        /// Sends a single 0xA4 frame holding initE, runtime, sampleP and Rtial, followed by two
        /// zeros. Success needs 'R' in byte 5 of the reply.
        /// </summary>
        public bool setITParameters(int initE, int runtime, int sampleP, int Rtial)
        {
            autoLinkWithoutHandler();
            if (_isOpen)
            {
                var temp = new int[] { initE, runtime,sampleP, Rtial, 0, 0 };
              
                _serialPort.Write(generateDataFrame(0xA4, temp), 0, 20);
            }
            else
            {
                XClose();
                _receiveList.Clear();
                return false;
            }
            Thread.Sleep(100);
            int n = _serialPort.BytesToRead;
            byte[] buf = new byte[n];
            _serialPort.Read(buf, 0, n);
            if (n < 6)
            {
                XClose();
                _receiveList.Clear();
                return false;
            }
            {
                if (n == 6 && buf[2] == 0x04)
                {
                    if (buf[2] != 0x04)
                    {
                        XClose();
                        _receiveList.Clear();
                        return false;
                    }
                    if (buf[5] == 'R')
                    {
                        XClose();

                        _receiveList.Clear();
                        return true;
                    }
                }
            }
            XClose();
            _receiveList.Clear();
            return false;
        }
        /// <summary>
        /// Six values go in frame 0xA6, and sampleW and Rtial fill the first two slots of frame
        /// 0xA7. Success needs 'V' in byte 5 of the reply.
        /// </summary>
        public bool setDPVParameters(int initE, int finalE, int incrE, int ampltd, int pulseW, int pulseP, int sampleW,int Rtial)
        {
            autoLinkWithoutHandler();
            if (_isOpen)
            {
                var temp = new int[] { initE, finalE, incrE, ampltd, pulseW, pulseP };
                var temp1 = new int[] { sampleW,Rtial ,0, 0, 0, 0 };
                _serialPort.Write(generateDataFrame(0xA6, temp), 0, 20);
                _serialPort.Write(generateDataFrame(0xA7, temp1), 0, 20);
            }
            else
            {
                XClose();
                _receiveList.Clear();
                return false;
            }

            Thread.Sleep(100);
            int n = _serialPort.BytesToRead;
            byte[] buf = new byte[n];
            _serialPort.Read(buf, 0, n);
            if (n < 6)
            {
                XClose();
                _receiveList.Clear();
                return false;
            }
            {
                if (n == 6 && buf[2] == 0x04)
                {
                    if (buf[2] != 0x04)
                    {
                        XClose();
                        _receiveList.Clear();
                        return false;
                    }
                    if (buf[5] == 'V')
                    {
                        XClose();
                        _receiveList.Clear();
                        return true;
                    }
                }
            }
            XClose();
            _receiveList.Clear();
            return false;
        }



        /// <summary>
        /// The values here match defaultCVParm, in the same order as the parameters of
        /// setCVParameters; the two lists must be changed together.
        /// </summary>
        public bool setDefaultCVParm()
        {
            return setCVParameters(600, 600, -500, 100, 2, 20, 100);
        }

        /// <summary>
        /// The values match defaultSWVParm, in the order of the parameters of setSWVParameters.
        /// </summary>
        public bool setDefaultSWVParm()
        {
            return setSWVParameters(600, -400, -4, 25, 20, 10, 100);
        }
        /// <summary>
        /// The values match defaultITParm, in the order of the parameters of setITParameters.
        /// </summary>
        public bool setDefaultITParm()
        {
            return setITParameters(600, 60, 500, 100);
        }
        /// <summary>
        /// The values match deaultDPVParm, in the order of the parameters of setDPVParameters.
        /// </summary>
        public bool setDefaultDPVParm()
        {
            return setDPVParameters(-100, 800, 4, 25, 25, 50, 10,100);
        }
        /// <summary>
        /// Each read returns a new array, so a caller may change it without affecting later reads.
        /// The order follows the parameters of setCVParameters.
        /// </summary>
        public int[] defaultCVParm
        {
            get
            {
                return new int[] { 600, 600, -500, 100, 2, 20, 100 };
            }

        }

        public int[] defaultSWVParm
        {
            get
            {
                return new int[] {600, -400, -4, 25, 20, 10,100 };
            }
        }
        public int[] defaultITParm
        {
            get
            {
                return new int[] { 600, 60, 500,100 };
            }
        }
        /// <summary>
        /// Each read returns a new array in the order of the parameters of setDPVParameters,
        /// sampleW and Rtial last.
        /// </summary>
        public int[] deaultDPVParm
        {
            get
            {
                return new int[] { -100, 800, 4, 25, 25, 50, 10, 100 };
            }
        }



        private bool sendCommand(int command)
        {
            return true;
        }
        private bool sendData(int command, int[] data)
        {
            return true;
        }

        private bool setParame(string methode, int[] parames)
        {
            return true;
        }

        private bool run(string methode)
        {
            return true;
        }



    }
}
