/*
 * Runs a timed touch test on a borderless, maximized, topmost form, and passes once a single raw
 * touch report shows at least CheckFingers simultaneous touches. Load registers touch input and
 * opens the device, from devPath if one is given and otherwise by scanning with a DeviceManager.
 * WndProc decodes each touch raw-input message with that device and tracks the peak touch count.
 * timerCheck refreshes the status label and closes the form either after a pass or once TimeLimit
 * seconds run out. ReturnMsg leaves the result in RetMsg for the caller.
 */
using System;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Threading;
using System.Timers;
using System.Drawing;
using System.Diagnostics;
using Drawing.Device;
using Drawing.WindowsUsb;
using Drawing.Win32Api;
using Drawing.SelsaTia;

using Timer = System.Timers.Timer;


namespace Drawing
{
    public partial class FormNumberOfSupportFingersTest : Form
    {  
        /// <summary>
        /// Seconds allowed, counted from the end of Load.
        /// </summary>
        public int TimeLimit;
        /// <summary>
        /// Simultaneous touches needed to pass; also shown in the instruction text.
        /// </summary>
        public int CheckFingers = 1;
        /// <summary>
        /// Result read after close: PASS, FAIL (Time is up.), or FAIL (User Canceled) when nothing
        /// else was set.
        /// </summary>
        public string RetMsg ="";
        const int MAX_FINGERS = 10;
        /// <summary>
        /// Access mask passed to SolroviaDevice.OpenDevice for the device named by devPath.
        /// </summary>
        const uint MAXIMUM_ALLOWED = 0x02000000;
       
        /// <summary>
        /// When set, Load opens this path directly and skips the device scan.
        /// </summary>
        public string devPath;
        /// <summary>
        /// True only when Load created device_manager, which FormClosed then clears.
        /// </summary>
        bool isAccessManager = false;

        SolroviaDevice _device;
        DeviceManager device_manager;
       
        Graphics _graphics;
        Stopwatch TimeStart = new Stopwatch();//Time Count
        private Stopwatch _reportComingTime = new Stopwatch();

        private bool _closeForm;
        private bool _timerBusy;
        private bool _testTimeout;
        private bool _testComplete;
        /// <summary>
        /// Highest NumTouches seen in any one report before the pass; shown as Max Count.
        /// </summary>
        private int _maxTouchCount;

        public FormNumberOfSupportFingersTest()
        {
            InitializeComponent();

            // The timer stays off until Load has chosen the device and started TimeStart.
            timerCheck.Enabled = false;
            _closeForm = false;
            _testComplete = false;

            this.Location = new Point(0,0);
            WindowState = FormWindowState.Maximized;
            // set borderless
            FormBorderStyle = FormBorderStyle.None;

            this.ContextMenu = new ContextMenu();
            this.ContextMenu.MenuItems.Add("Exit", delegate { ReturnMsg(); });

            lblFillStatus.Visible = false;
            lblFillStatus.Text = "";
            lblFillStatus.TextAlign = ContentAlignment.MiddleCenter;
            TopMost = true;
        }

        private void FormNumberOfSupportFingersTest_Load(object sender, EventArgs e)
        {
            this.DoubleBuffered = true;
            _maxTouchCount = 0;
            _graphics = this.CreateGraphics();
            _graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // Registered before the device is chosen; FormClosed unregisters it.
            TouchInput.RegisterTouchInput(this.Handle);
            if (!string.IsNullOrEmpty(devPath))
            {                
                    System.Diagnostics.Debug.WriteLine(devPath);
                    HidDeviceInfo hidInfo = new HidDeviceInfo(
                        devPath, DeviceManager.DEVICE_INSTALL_STATE.Installed, null);
                   // OpenDevice may return null or NullDevice; either one falls through to the
                   // scan below.
                   _device =  SolroviaDevice.OpenDevice(hidInfo, MAXIMUM_ALLOWED);
               }

            // Fallback: a new DeviceManager is scanned, and TryOpenSolroviaDevice picks a device
            // from its list.
            if (_device == null || _device == SolroviaDevice.NullDevice)
            {
                isAccessManager = true;
                device_manager = new DeviceManager();
                device_manager.ScanDeviceControlList();                       
                
                SolroviaDevice.TryOpenSolroviaDevice(device_manager.DeviceInfoList, ref _device);            
            }
            else
                isAccessManager = false;

             // Link collections are parsed once here; if no device opened, _device stays null and
             // touch reports are decoded with a null device.
             if (_device != null)
                  _device.ParseHidLinkCollectionNodes();
            

            int x = (this.Width - lblFillStatus.Width) / 2;
            int y = 2;
            lblFillStatus.Location = new Point(x, y);
            lblFillStatus.Visible = true;

            lbTestInfo.Text = "Please put " + CheckFingers + " fingers on the panel";
            x = (this.Width - lbTestInfo.Width) / 2;
            // The instruction label sits 2 pixels below the status label.
            y = lblFillStatus.Location.Y + lblFillStatus.Height+2;
            lbTestInfo.Location = new Point(x, y);
            lbTestInfo.Visible = true;

            timerCheck.Enabled = true;// counting the time to finish the test
            // The countdown starts only after the device is chosen and the labels are placed.
            TimeStart.Restart();
        }
        private void FormNumberOfSupportFingersTest_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)27) // ESC key 
                ReturnMsg();
        }

        private void ReturnMsg()
        {
            timerCheck.Enabled = false;  
            // An earlier result is kept, and only an empty RetMsg becomes the cancel message, so
            // ESC after a pass still returns PASS.
            if(RetMsg=="") RetMsg = "FAIL (User Canceled)";
            Close();            
        }

        protected override void WndProc(ref Message m)
        {
            const int WM_UPDATEUISTATE = 0x0128;
            if (m.Msg == WM_UPDATEUISTATE)
            {
                // WM_UPDATEUISTATE is swallowed and never reaches the base form.
                return;
            }
            const int WM_INPUT = 0x00FF;
            switch (m.Msg)
            {
                case WM_INPUT:
                    {
                        RawInputInfo rawInputInfo = RawInputInfo.FromMessage(ref m);
                        if (rawInputInfo != null)
                        {
                            //1 = Touch
                            if(rawInputInfo.RawInputReport[0] ==1)                            
                            {
                            
                                SolroviaDevice workingDevice = null;
                               
                                    workingDevice = _device;                                

                                // One message can yield several reports, and each is checked in
                                // turn.
                                TouchReport[] reports = TouchInput.GetTouchReports(rawInputInfo, workingDevice);
                                if (reports != null)
                                {                                    
                                    foreach (TouchReport report in reports)
                                    {                                  
                                        // After a pass, later reports no longer change the peak or
                                        // the result.
                                        if (!_testComplete)
                                        {                                         
                                            // The peak carries across messages, but touches in
                                            // different reports are never added together: reports
                                            // of 2 and then 3 touches give a peak of 3.
                                            if (report.NumTouches > _maxTouchCount)
                                                _maxTouchCount = report.NumTouches;

                                            // Pass needs the peak count to reach CheckFingers; a
                                            // peak above it, for example 4 when 3 are asked,
                                            // passes as well.
                                            if (_maxTouchCount >= CheckFingers)
                                            {
                                                RetMsg = "PASS";
                                                lbTestInfo.Text = "Test has done, please remove your fingers";
                                                _testComplete = true;                                          

                                                // The label is updated at once rather than on the
                                                // next tick.
                                                DisplayDrawStatus();
                                                continue;
                                            }
                                        }
                                    }//for                                  

                                }//if
                            }
                        }
                    }
                    break;
            }
            base.WndProc(ref m);
        }

        private void timerCheck_Tick(object sender, EventArgs e)
        {
                // Controll stop form Freeze
            this.Invalidate();
            // After a pass, the tick blocks the form's thread for 500 ms, then flags the close,
            // which the same tick carries out through ReturnMsg.
            if (_testComplete)
            {
                System.Threading.Thread.Sleep(500);
                _closeForm = true;
            }

            // Skips while another tick is marked busy, unless a close is pending.
            if (!_closeForm && _timerBusy)
                return;
            _timerBusy = true;
            if (_closeForm)
                ReturnMsg();
            else
                DisplayDrawStatus();
            _timerBusy = false;
        }

        private void DisplayDrawStatus()
        {
            
            long ss = this.TimeLimit - TimeStart.ElapsedMilliseconds / 1000;

            // Negative time is shown as 0: TimeLimit 10 with 12,000 ms elapsed gives -2, shown as
            // 0.
            if (ss < 0) ss = 0;
            string nM = "";
            if (ss <= 0)// counting the time to finish the test
            {
               // A timeout fails the test only if no pass happened. The flagged close runs on the
               // next tick, so the ESC hint shows only until then.
               if(!_testComplete)
               {
                RetMsg = "FAIL (Time is up.)";
                nM = "Time is up !! Press [ESC] key to exit." + "\r\n";
                _closeForm=true;
                _testTimeout = true;

                lblFillStatus.ForeColor = Color.White;
                lblFillStatus.BackColor = Color.DarkRed;
               }
            }
            else if (lblFillStatus.BackColor == Color.DarkRed)
            {
                lblFillStatus.ForeColor =Color.Yellow;
                lblFillStatus.BackColor = Color.Black;
                RetMsg = "";
            }
            nM += "Drawing Test:  "
                + "Time Left : " + ss + " sec" ;
            nM += Environment.NewLine + "Max Count : " + _maxTouchCount;

            lblFillStatus.Text = nM;
        }

        private void FormNumberOfSupportFingersTest_Paint(object sender, PaintEventArgs e)
        {
        }

        private void FormNumberOfSupportFingersTest_FormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                TouchInput.UnregisterTouchInput(this.Handle);
                // The device list is cleared only when Load created the manager; any exception in
                // this block is ignored.
                if (isAccessManager)
                    device_manager.DeviceInfoList.Clear();
                _device = null;
            }
            catch
            {
             
            }

            // Disposes the Graphics created in Load.
            if (_graphics != null)
                _graphics.Dispose();
        }
        
    }
}
