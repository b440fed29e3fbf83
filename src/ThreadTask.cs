/*
 * Polls a serial sensor on a background thread and turns its one-byte replies into StatusChanged
 * events. Open loads an optional reference image, reopens the port from the ComPort, Baud and
 * DataBits settings and starts _readThread. On each pass that loop sends a request byte, waits
 * briefly for a reply and feeds the first reply byte through a state machine. The machine keeps
 * the last accepted state in pstatusByte, the last reported code in status, and start times in
 * approached, handclean and waitting, which it checks against tick thresholds derived from the
 * three timing properties. Close stops the loop and frees the port and image, and Reset sends a
 * separate command byte to the device.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;

namespace WindowsFormsApp2 {
    /// <summary>
    /// Each member's value is the literal bit rate, so serialopen can cast it straight into
    /// SerialPort.BaudRate.
    /// </summary>
    public enum Baud : int {
        B115200 = 115200,
        B38400 = 38400,
        B19200 = 19200,
        B9600 = 9600,
        B4800 = 4800,
        B2400 = 2400,
        B1200 = 1200,
    };
    /// <summary>
    /// Member names double as port names: serialopen uses ToString, so COM3 opens the port named
    /// "COM3".
    /// </summary>
    public enum COM : int {
        COM1 = 1,
        COM2 = 2,
        COM3 = 3,
        COM4 = 4,
        COM5 = 5,
        COM6 = 6,
        COM7 = 7,
        COM8 = 8,
        COM9 = 9,
        COM10 = 10,
    };
    /// <summary>
    /// Values are the bit counts themselves and are cast directly into SerialPort.DataBits.
    /// </summary>
    public enum DataBit : int {
        Bits_7 = 7,
        Bits_8 = 8
    }
    public class ThreadTask {
        /// <summary>
        /// Raised from _readThread, not from the UI thread, so a form handling it must marshal back
        /// to its own thread before touching controls. The code carried is 0x00 for a return to
        /// idle, 0x01 once presence has held, 0x02 or 0x03 at the start of a hand-clean phase, and
        /// 0x04 for any of the bottle-empty signals.
        /// </summary>
        public event EventHandler<SenorDataArgs> StatusChanged;

        /// <summary>
        /// Loop flag read at the top of every pass; once it is cleared, the current pass finishes
        /// before the loop exits.
        /// </summary>
        private bool _continue;
        private SerialPort _serialport;

        private decimal signalKeepTime;
        private decimal handcleanTimeout;
        private decimal waitTime;
        /// <summary>
        /// Last code reported or being tracked; the 0x01 branch compares it with the incoming
        /// signal to decide whether presence timing still applies.
        /// </summary>
        private byte status = 0;
        /// <summary>
        /// The start value 9 means no state accepted yet and is matched by case 0x09 under
        /// presence; after that it holds the last accepted signal.
        /// </summary>
        private byte pstatusByte = 9;
        /// <summary>
        /// DateTime ticks at which the current presence run was first seen; 0 means no run is being
        /// timed.
        /// </summary>
        private long approached = 0;
        /// <summary>
        /// Set once the presence event has fired, so the event is not repeated until a reset clears
        /// it.
        /// </summary>
        private bool approachedTrigger = false;
        /// <summary>
        /// Ticks at which the current hand-clean phase began; 0 means no phase is in progress.
        /// </summary>
        private long handclean = 0;
        private bool handcleanTrigger = false;
        /// <summary>
        /// Ticks at which absence following presence began; a new 0x01 clears it.
        /// </summary>
        private long waitting = 0;
        private long resettime = 0;
        private bool allDoneTrigger = false;         
        private Thread thread = null;
        private COM _comPort = COM.COM1;
        public COM ComPort {
            get { return _comPort; }
            set {
                this._comPort = value;
            }
        }
        private Baud _baud = Baud.B9600;
        public Baud Baud {
            get {
                return this._baud;
            }
            set {
                this._baud = value;
            }
        }
        private StopBits _stopbits = StopBits.None;
        public StopBits Stopbits {
            get { return _stopbits; }
            set { _stopbits = value; }
        }
        private DataBit _dataBits = DataBit.Bits_8;
        public DataBit DataBits {
            get { return _dataBits; }
            set { _dataBits = value; }
        }
        /// <summary>
        /// Stored in seconds and converted to ticks at once: 1.5 gives 1.5 × 10,000,000 =
        /// 15,000,000 ticks. The loop reads keepticks on every comparison, so a change made while
        /// running takes effect on the next pass.
        /// </summary>
        public decimal SignalKeepTime {
            get { return signalKeepTime; }
            set {
                signalKeepTime = value;
                keepticks = signalKeepTime * TimeSpan.TicksPerSecond;
            }
        }
        /// <summary>
        /// How long a hand-clean phase may last before the loop reports idle; 3 seconds becomes
        /// 30,000,000 ticks in delayticks.
        /// </summary>
        public decimal HandcleanTimeout {
            get { return handcleanTimeout; }
            set {
                handcleanTimeout = value;
                delayticks = handcleanTimeout * TimeSpan.TicksPerSecond;
            }
        }
        /// <summary>
        /// How long absence must last after presence before idle is reported; 2 seconds becomes
        /// 20,000,000 ticks.
        /// </summary>
        public decimal WaitTime {
            get { return waitTime; }
            set {
                waitTime = value;
                waitticks = waitTime * TimeSpan.TicksPerSecond;
            }
        }
        /// <summary>
        /// Screen region, given by top-left corner and size, that is captured and compared with
        /// homeImage pixel by pixel.
        /// </summary>
        private int posX = 0;
        private int posY = 0;
        private int imgWidth = 0;
        private int imgHeight = 0;

        /// <summary>
        /// All three thresholds start at 0, so until a property is set, any elapsed time meets
        /// them; with keepticks at 0 the first 0x01 starts and completes its timing in the same
        /// pass.
        /// </summary>
        private decimal keepticks = 0;
        private decimal delayticks = 0;
        private decimal waitticks = 0;
        private string _HomePage = "";
        /// <summary>
        /// Only the exact, case-sensitive value "Y" switches on flag-file gating; any other value
        /// makes presence from idle go through the screen comparison.
        /// </summary>
        private string useFlagFile = "N";
        private string flagDir = "";

        /// <summary>
        /// The port is opened here with the default settings; Open() reopens it with the ComPort,
        /// Baud and DataBits set by then.
        /// </summary>
        public ThreadTask() {
			serialopen();
        }
        public void Open() {
            // With an empty path or a missing file, homeImage is left as it was, so the screen
            // comparison needs HomePage set to an existing image before Open.
            if (!_HomePage.Equals("")) {
                if (File.Exists(_HomePage)) {
                    // A GDI+ Bitmap built from a stream needs that stream for its whole lifetime;
                    // copying the file into memory lets the file itself be closed while mem stays
                    // behind the bitmap.
                    MemoryStream mem = new MemoryStream();

                    using (FileStream stream = new FileStream(_HomePage, FileMode.Open, FileAccess.Read)) {
                        byte[] bytes = new byte[stream.Length];
                        stream.Read(bytes, 0, bytes.Length);
                        mem.Write(bytes, 0, bytes.Length);
                        stream.Close();
                        stream.Dispose();
                    }

                    // The stream position is at the end after writing, so it is rewound before
                    // Bitmap reads it.
                    mem.Seek(0, SeekOrigin.Begin);
                    homeImage = new Bitmap(mem);
                }
            }
            // The constructor opened the port with default settings, so this reopens it with the
            // values set since then.
            serialopen();
            _continue = true;
            thread = new Thread(_readThread);
            // A background thread does not keep the process alive if Close is never called.
            thread.IsBackground = true;
            thread.Start();
        }
        public bool IsLive {
            get {
                return thread.IsAlive;
            }
        }
        private Bitmap homeImage;
        public string HomePage {
            get {
                return _HomePage;
            }
            set {
                _HomePage = value;
            }
        }
        public int PosX {
            get {
                return posX;
            }
            set {
                posX = value;
            }
        }
        public int PosY {
            get {
                return posY;
            }
            set {
                posY = value;
            }
        }
        public int ImgWidth {
            get {
                return imgWidth;
            }
            set {
                imgWidth = value;
            }
        }
        public int ImgHeight {
            get {
                return imgHeight;
            }
            set {
                imgHeight = value;
            }
        }
        public string UseFlagFile {
            get {
                return useFlagFile;
            }
            set {
                useFlagFile = value;
            }
        }
        public string FlagDir {
            get {
                return flagDir;
            }
            set {
                flagDir = value;
            }
        }
        /// <summary>
        /// Unlike Close, this neither waits for the loop to leave its pass nor closes the port or
        /// disposes the image.
        /// </summary>
        public void Abort() {
            thread.Abort();
        }
        /// <summary>
        /// Close clears the flag and waits for the loop to leave its current poll and close the
        /// port before the image is disposed.
        /// </summary>
        public void Close() {
            _continue = false;
            thread.Join();
            if(homeImage != null) {
                homeImage.Dispose();
            }
        }
        /// <summary>
        /// Copying the delegate to a local means that a handler removed between the null check and
        /// the call cannot leave a null to invoke.
        /// </summary>
        protected virtual void OnStatusChanged(SenorDataArgs e) {
            EventHandler<SenorDataArgs> handler = StatusChanged;
            if(handler != null) {
                handler(this, e);
            }
        }
		/// <summary>
		/// Any earlier port instance is closed first so the name can be reopened. A failed Open,
		/// such as a busy or missing port, is only logged; IsOpen then stays false and the loop
		/// tries again on its next pass.
		/// </summary>
		private void serialopen() {
            if (_serialport != null) _serialport.Close();
            _serialport = new SerialPort();
            _serialport.PortName = _comPort.ToString();
            _serialport.BaudRate = (int)_baud;
            _serialport.DataBits = (int)_dataBits;
            _serialport.StopBits = StopBits.One;
            _serialport.Handshake = Handshake.None;
            // A Read or Write blocked longer than 500 ms throws TimeoutException, which the loop
            // catches by closing the port.
            _serialport.ReadTimeout = 500;
            _serialport.WriteTimeout = 500;
            try {
                _serialport.Open();
            }
            catch (Exception e) {
                Console.WriteLine(e.Message);
            }
        }
        private void serialclose() {
            if (_serialport != null) _serialport.Close();
        }

        /// <summary>
        /// Reopens the port and then sends the device its reset byte, in that order, so Reset
        /// writes to the fresh port.
        /// </summary>
        private void init() {
			serialopen();
            Reset();
        }
        private void _readThread() {
            // The first byte of this buffer serves as both the outgoing request and the incoming
            // signal, so it is set again before every write.
            byte[] data = new Byte[4];
            byte signal = 0;
            while (_continue) {
                // A port closed by an error, or never opened, is reopened at the start of the next
                // pass.
                if(!_serialport.IsOpen) {
					serialopen();
                }
                if(_serialport.IsOpen) {
                    try {
                    data[0] = 0x52;
                    _serialport.Write(data, 0, 1);
                    int n = 0;
                    int timeout = 0;
                    // Checks for a reply in 1 ms steps and gives up after about 200 of them;
                    // Thread.Sleep(1) can last longer than a millisecond, so the real wait may
                    // exceed 200 ms. With no reply, n stays 0 and the pass ends without changing
                    // any state.
                    do {
                        timeout++;
                        Thread.Sleep(1);
                        n = _serialport.BytesToRead;
                        if(timeout > 200 || n > 0) {
                            break;
                        }
                    } while (n == 0);

                    if (n > 0) {
                        // Read returns whatever has arrived, up to 4 bytes; only the first is used
                        // as the signal, and bytes beyond the fourth are left for the next pass.
                        _serialport.Read(data, 0, 4);
                        signal = data[0];
                        Console.WriteLine("read: " + signal.ToString() + "," + pstatusByte.ToString());
                        switch (signal) {
                            case 0x04:
                            case 0x05:
                            case 0x06:
                            // Signals 0x04 to 0x07 all mean bottle empty. It is reported once and
                            // then suppressed while pstatusByte holds 0x04 to 0x07.
                            case 0x07: {
                                    if ((pstatusByte == 0x04 || pstatusByte == 0x05) || pstatusByte == 0x06 || pstatusByte == 0x07) {
                                        //이미 보틀 언로드한 상태임으로 
                                        Console.WriteLine(" BottleEmpty");
                                    } else {
                                        SenorDataArgs e = new SenorDataArgs(0x04);
                                        OnStatusChanged(e);
                                        Console.WriteLine(" BottleEmpty");
                                        pstatusByte = signal;
                                    }
                                }
                                break;
                            // Absence: what happens depends on the previous state.
                            case 0x00: {
                                    switch (pstatusByte) {
                                        // Already idle: timers and triggers are cleared silently,
                                        // with no event.
                                        case 0x00:
                                        waitting = 0;
                                        approached = 0;
                                        handclean = 0;
                                        approachedTrigger = false;
                                        handcleanTrigger = false;
                                        allDoneTrigger = false;
                                        status = 0x00;
                                        break;
                                        // After a hand-clean phase, idle is reported only once the
                                        // time since that phase began reaches delayticks. With
                                        // HandcleanTimeout at 3, an absence 1 s into the phase
                                        // changes nothing, and a later 0x00 past 30,000,000 ticks
                                        // reports idle.
                                        case 0x02:
                                        case 0x03:
                                        if ((DateTime.Now.Ticks - handclean) >= delayticks) {
                                                Console.WriteLine(handcleanTimeout.ToString() + " handclean = " + ((DateTime.Now.Ticks - handclean) / TimeSpan.TicksPerSecond).ToString());
                                                waitting = 0;
                                                approached = 0;
                                                handclean = 0;
                                            approachedTrigger = false;
                                            handcleanTrigger = false;
                                            allDoneTrigger = false;
                                            resettime = 0;
                                                status = 0x00;
                                            SenorDataArgs e1 = new SenorDataArgs(status);
                                            OnStatusChanged(e1);
                                                pstatusByte = 0;
                                                Console.WriteLine("hand delay reset ");
                                            }
                                        break;
                                        // After presence, the first absence starts the waitting
                                        // timer, and idle is reported only when waitticks have
                                        // passed without a new 0x01. With WaitTime at 2, that is
                                        // 20,000,000 ticks of continued absence.
                                        case 0x01:
                                        if (waitting == 0) {
                                                waitting = DateTime.Now.Ticks;
                                                Console.WriteLine("waitting set  " + waitting.ToString());
                                            }
                                            else if ((DateTime.Now.Ticks - waitting) >= waitticks) {
                                                Console.WriteLine( (waitticks/TimeSpan.TicksPerMillisecond).ToString()+" wait reset "+((DateTime.Now.Ticks - waitting) / TimeSpan.TicksPerMillisecond).ToString());
                                                waitting = 0;
                                                approached = 0;
                                                handclean = 0;
                                            approachedTrigger = false;
                                            handcleanTrigger = false;
                                            allDoneTrigger = false;
                                            resettime = 0;
                                                status = 0x00;
                                            SenorDataArgs e1 = new SenorDataArgs(status);
                                            OnStatusChanged(e1);
                                                pstatusByte = 0;
                                            }
                                        break;
                                        default:
                                        // Any other previous state, such as bottle empty, reports
                                        // idle and returns to it.
                                        status = 0x00;
                                        SenorDataArgs e2 = new SenorDataArgs(status);
                                        OnStatusChanged(e2);
                                        pstatusByte = 0;
                                        break;
                                    }
                                }
                                break;
                            // Presence: whether it is counted, and how, depends on the previous
                            // state.
                            case 0x01: {
                                    switch (pstatusByte) {
                                        // First signal since start: presence is timed only in
                                        // flag-file mode and only while flag.log is absent;
                                        // otherwise nothing changes and pstatusByte stays 9.
                                        case 0x09:
                                        if(UseFlagFile.Equals("Y")) {
                                            if(!File.Exists(Path.Combine(flagDir, "flag.log"))) {
                                                resettime = 0;                                            
                                                if (approached == 0) {
                                                    approached = DateTime.Now.Ticks;
                                                }
                                                // approached is not cleared when a pass misses, so
                                                // hold time runs from the first 0x01 since the last
                                                // reset. With keepticks at 15,000,000, the event
                                                // fires on the first 0x01 seen 1.5 s or more after
                                                // that start.
                                                if ((DateTime.Now.Ticks - approached) >= keepticks) {
                                                    if (!approachedTrigger) {
                                                        status = signal;
                                                        SenorDataArgs e2 = new SenorDataArgs(status);
                                                        OnStatusChanged(e2);
                                                        approachedTrigger = true;
                                                        pstatusByte = signal;
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                        case 0x01:
                                        // Presence again clears the wait timer of an absence;
                                        // otherwise repeated 0x01 after 0x01 does nothing once
                                        // status already equals the signal.
                                        waitting = 0;
                                        // status differs from 0x01 after the hand-clean branch
                                        // below has reported idle and set pstatusByte to 1, so
                                        // presence timing starts over here.
                                        if (status != signal) {
                                            if (UseFlagFile.Equals("Y")) {
                                                if (!File.Exists(Path.Combine(flagDir, "flag.log"))) {
                                                    resettime = 0;
                                                    if (approached == 0) {
                                                        approached = DateTime.Now.Ticks;
                                                    }
                                                    if ((DateTime.Now.Ticks - approached) >= keepticks) {
                                                        if (!approachedTrigger) {
                                                            status = signal;
                                                            SenorDataArgs e2 = new SenorDataArgs(status);
                                                            OnStatusChanged(e2);
                                                            approachedTrigger = true;
                                                            pstatusByte = signal;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                        // Presence during a hand-clean phase ends that phase: all
                                        // timers and triggers are cleared and idle is reported.
                                        // status is assigned the signal and then overwritten with
                                        // 0x00 before the event, so the event carries idle.
                                        // pstatusByte becomes 1, so the next presence goes through
                                        // the case 0x01 branch above.
                                        case 0x02:
                                        case 0x03:
                                        resettime = 0;
                                        status = signal;
                                        waitting = 0;
                                        Console.WriteLine(" waitting reset AT 0x01 0x03 ");
                                        approached = 0;
                                        handclean = 0;
                                            approachedTrigger = false;
                                            handcleanTrigger = false;
                                            allDoneTrigger = false;
                                            resettime = 0;
                                            status = 0x00;
                                        SenorDataArgs e3 = new SenorDataArgs(status);
                                            OnStatusChanged(e3);
                                            pstatusByte = 1;
                                        break;
                                        // From idle, presence is confirmed by the flag file in
                                        // flag-file mode and by the screen comparison otherwise.
                                        case 0x00: {
                                                if(UseFlagFile.Equals("Y")) {
                                                    if (!File.Exists(Path.Combine(flagDir, "flag.log"))) {
                                                        resettime = 0;
                                                        if (approached == 0) {
                                                            approached = DateTime.Now.Ticks;
                                                        }
                                                        if ((DateTime.Now.Ticks - approached) >= keepticks) {
                                                            if (!approachedTrigger) {
                                                                status = signal;
                                                                SenorDataArgs e2 = new SenorDataArgs(status);
                                                                OnStatusChanged(e2);
                                                                approachedTrigger = true;
                                                                pstatusByte = signal;
                                                            }
                                                        }
                                                    }
                                                }
                                                else {                                                
                                                    // Captures the screen region at PosX, PosY, sized
                                                    // ImgWidth by ImgHeight, and adds up the absolute
                                                    // differences of the R, G and B values against
                                                    // homeImage at the same coordinates. homeImage must
                                                    // therefore be at least that size.
                                                    float diff = 0.0f;
                                                    using (Bitmap bitmap = new Bitmap(imgWidth, imgHeight)) {
                                                        using (Graphics g = Graphics.FromImage(bitmap)) {
                                                            g.CopyFromScreen(posX, posY, 0, 0, bitmap.Size);
                                                            for (int i = 0; i < bitmap.Height; i++) {
                                                                for (int j = 0; j < bitmap.Width; j++) {
                                                                    Color pxl = bitmap.GetPixel(j, i);
                                                                    Color homePixel = homeImage.GetPixel(j, i);
                                                                    diff += Math.Abs(pxl.R - homePixel.R);
                                                                    diff += Math.Abs(pxl.G - homePixel.G);
                                                                    diff += Math.Abs(pxl.B - homePixel.B);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    // Turns the sum into an average percentage per
                                                    // channel. For a 10 × 10 region where every channel
                                                    // is off by 51, the sum is 15,300; divided by 255
                                                    // that is 60, divided by 300 it is 0.2, and times
                                                    // 100 it is 20 %.
                                                    diff = 100.0f * (diff / 255.0f) / (imgWidth * imgHeight * 3);
                                                    Console.WriteLine("diff: {0} %", diff);
                                                    // A difference of at most 25 % counts as a match,
                                                    // and presence timing then runs as in flag-file
                                                    // mode; with a larger difference the pass changes
                                                    // nothing.
                                                    if (diff <= 25) {
                                                        resettime = 0;
                                                            if (approached == 0) {
                                                                approached = DateTime.Now.Ticks;
                                                            }
                                                            if ((DateTime.Now.Ticks - approached) >= keepticks) {
                                                                if (!approachedTrigger) {
                                                                    status = signal;
                                                                    SenorDataArgs e2 = new SenorDataArgs(status);
                                                                    OnStatusChanged(e2);
                                                                    approachedTrigger = true;
                                                                    pstatusByte = 0x01;
                                                                }
                                                            }
                                                    }
                                                }
                                            }
                                        break;
                                        // From any other previous state, such as bottle empty,
                                        // pstatusByte becomes 0x01 with no event and status
                                        // unchanged.
                                        default:
                                        pstatusByte = signal;
                                        break;
                                    }
                                }
                                break;
                            // Hand-clean signals: the first starts the phase timer and reports the
                            // signal once. A continued signal after delayticks reports idle,
                            // clears all timers and sends Reset to the device. With
                            // HandcleanTimeout at 3, that happens on the first 0x02 or 0x03 seen 3
                            // s or more after the phase began.
                            case 0x02:
                            case 0x03:
                            resettime = 0;
                            status = signal;
                                if (handclean == 0) {
                                    handclean = DateTime.Now.Ticks;
                                    if (!handcleanTrigger) {
                                        SenorDataArgs e = new SenorDataArgs(status);
                                        OnStatusChanged(e);
                                        handcleanTrigger = true;
                                        pstatusByte = signal;
                                        Console.WriteLine("handcleanTriggered");
                                    }
                                } else if ((DateTime.Now.Ticks - handclean) >= delayticks) {
                                    Console.WriteLine(handcleanTimeout.ToString() + " handclean = " + ((DateTime.Now.Ticks - handclean) / TimeSpan.TicksPerSecond).ToString());
                                    waitting = 0;
                                    approached = 0;
                                    handclean = 0;
                                    approachedTrigger = false;
                                    handcleanTrigger = false;
                                    allDoneTrigger = false;
                                    resettime = 0;
                                    status = 0x00;
                                    SenorDataArgs e2 = new SenorDataArgs(status);
                                    OnStatusChanged(e2);
                                    // Reset writes on this same thread, so an IOException or
                                    // TimeoutException from it is handled by the catch below, like
                                    // one from the poll.
                                    Reset();
                                    pstatusByte = 0;
                                    Console.WriteLine("hand delay reset ");
                                }
                            break;
                            // Codes from 0x08 upward are ignored and leave all state unchanged.
                            default:
                            break;
                        }
                    }
                    
                    // Gives up the rest of the time slice; apart from waiting for the reply, there
                    // is no fixed delay between polls.
                    Thread.Sleep(0);
                    }
                    // A lost device or a write timeout is logged and the port closed, so the next
                    // pass reopens it.
                    catch (Exception e) when (e is IOException || e is TimeoutException) {
                        Console.WriteLine(e.Message);
                        serialclose();
                    }
                }
                else {
                    // While the port cannot be opened, a retry happens about every 10 ms.
                    Thread.Sleep(10);
                }
            }
            // The port is closed here on the reader thread once the flag is cleared, so by the
            // time Join in Close returns, the port is already closed.
            serialclose();
        }
        /// <summary>
        /// Sends a one-byte reset command to the device; only data[0] is written. The loop calls it
        /// after a hand-clean timeout and init calls it after reopening, and it uses the same port
        /// instance as the loop.
        /// </summary>
        public void Reset() {
            byte[] data = new Byte[2];
            data[0] = (byte)'P';
            _serialport.Write(data, 0, 1);
        }
    }
}
