/*
 * Shows a window with a status line and eight station labels for ports 3001 to 3008. It loads two
 * CSV calibration tables and reads App.config settings through BkConfig. On Load it configures the
 * analyzer and generator singletons, optionally connects the RF switch, and then starts
 * BkVSTServer. UpdateLabel moves label writes onto the UI thread, so callers on other threads can
 * use it. RxTimer fires once per Start; it stops a generation still running and releases the
 * generator's semaphore or the form-wide one, depending on UseDualPort.
 */
using System;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using mcl_SolidStateSwitch_NET45;

namespace BkLiteServer
{
    // settings from App.config appSettings, with plain defaults where a key is missing
    public class BkConfig
    {
        /// <summary>
        /// Parse throws on a malformed value. Because MainForm creates this object in a field
        /// initializer, a bad value stops the form from being constructed.
        /// </summary>
        public int WaitingTimeout = Int32.Parse(Read("WaitingTimeout", "10"));
        public bool UseSwitch = Boolean.Parse(Read("UseSwitch", "false"));
        public bool UseDualPort = Boolean.Parse(Read("UseDualPort", "false"));
        public bool RFPortSelectable = Boolean.Parse(Read("RFPortSelectable", "false"));
        public bool SaveLogToFile = Boolean.Parse(Read("SaveLogToFile", "false"));
        public bool KeepConnection = Boolean.Parse(Read("KeepConnection", "false"));
        public string AnalyzerResourceName = Read("AnalyzerResourceName", "");
        public string GeneratorResourceName = Read("GeneratorResourceName", "");

        private static string Read(string key, string defaultValue)
        {
            // The indexer gives null only for a missing key. A key that is present but empty
            // returns "", which Int32.Parse and Boolean.Parse reject.
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }
    }

    public class MainForm : Form
    {
        /// <summary>
        /// The count starts at 1 with a maximum of 1, so one holder at a time. A Release while
        /// nobody holds it throws SemaphoreFullException.
        /// </summary>
        public static Semaphore semaphore = new Semaphore(1, 1);
        public BkConfig config = new BkConfig();
        public DataTable VSGCalTable;
        public DataTable VSACalTable;
        public SolidStateSwitch RFSwitch = new SolidStateSwitch();
        public System.Timers.Timer RxTimer = new System.Timers.Timer();
        public int DeviceUseClientNumber;

        private BkVSTServer server;
        private Label[] labels = new Label[9];

        public MainForm()
        {
            Text = "BkLiteServer";
            ClientSize = new Size(360, 250);
            // label 0 is the status line, 1-8 the stations on ports 3001-3008
            for (int i = 0; i <= 8; i++)
            {
                // Rows are 25 px apart, so i = 3 sits at y 85. Station labels sit at x 120, beside
                // a caption at x 10; the status label sits at x 10 itself.
                labels[i] = new Label { Name = "lblPort" + i, AutoSize = true, Location = new Point(i == 0 ? 10 : 120, 10 + 25 * i) };
                Controls.Add(labels[i]);
                if (i > 0)
                {
                    Controls.Add(new Label { Text = "#" + i + " (" + (3000 + i) + ")", AutoSize = true, Location = new Point(10, 10 + 25 * i) });
                }
            }
            labels[0].Text = "BkLiteServer : ports 3001 - 3008";

            string calDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CalTable");
            VSGCalTable = LoadCalTable(Path.Combine(calDir, "VSG_CalTable.csv"));
            VSACalTable = LoadCalTable(Path.Combine(calDir, "VSA_CalTable.csv"));

            RxTimer.AutoReset = false;
            RxTimer.Elapsed += RxTimer_Elapsed;
            Load += MainForm_Load;
            FormClosed += MainForm_FormClosed;
        }

        // first line the column names (Frequency,P1,...,P8), second the units, then a row per frequency
        private static DataTable LoadCalTable(string path)
        {
            DataTable table = new DataTable();
            // A missing file throws here, and an empty file fails at lines[0], so either one stops
            // the constructor.
            string[] lines = File.ReadAllLines(path);
            foreach (string column in lines[0].Split(','))
            {
                table.Columns.Add(column);
            }
            // The loop starts at 1, so the units line becomes the first data row. A line with more
            // fields than the header throws ArgumentException; a line with fewer fields leaves the
            // remaining columns empty.
            for (int i = 1; i < lines.Length; i++)
            {
                table.Rows.Add(lines[i].Split(','));
            }
            return table;
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // WaitingTimeout is in seconds, so the default of 10 gives 10000 ms.
            RxTimer.Interval = config.WaitingTimeout * 1000;
            if (config.UseSwitch)
            {
                // The switch is connected once, before the server starts, so any later SetSwitch
                // finds it connected.
                RFSwitch.Connect();
            }
            BkWlanAnalyzer.Instance.SetMainWindow(this);
            BkWlanAnalyzer.Instance.SetConfig(config.AnalyzerResourceName, config.KeepConnection);
            BkSignalGenerator.Instance.SetMainWindow(this);
            BkSignalGenerator.Instance.SetConfig(config.GeneratorResourceName);
            if (config.KeepConnection)
            {
                string errMsg = "";
                BkWlanAnalyzer.Instance.InitInstrOnStart(ref errMsg);
            }

            // The server is started only after both instruments have their window and
            // configuration.
            server = new BkVSTServer(this);
            server.Start();
            for (int i = 1; i <= 8; i++)
            {
                UpdateLabel(i, "Ready");
            }
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            RxTimer.Stop();
            server.Stop();
        }

        public void UpdateLabel(int port, string text)
        {
            // RxTimer raises Elapsed on a thread-pool thread, so calls from it take this branch.
            // BeginInvoke queues the call and returns without waiting. The port argument must be 0
            // to 8.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<int, string>(UpdateLabel), port, text);
                return;
            }
            labels[port].Text = text;
        }

        /// <summary>
        /// Does nothing unless UseSwitch is set.
        /// </summary>
        public void SetSwitch(int selectPort)
        {
            if (config.UseSwitch)
            {
                RFSwitch.SetPort(selectPort);
            }
        }

        // a continuous WIFI_RX generation that got no CMDSTOP within WaitingTimeout seconds
        private void RxTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            string errLog = "";
            // The release is gated on the generator being occupied, so a timeout after generation
            // has already stopped releases nothing.
            if (BkSignalGenerator.Instance.GetOccupied())
            {
                BkSignalGenerator.Instance.StopGeneration(ref errLog);
                if (config.UseDualPort)
                {
                    BkSignalGenerator.semaphore.Release();
                }
                else
                {
                    semaphore.Release();
                }
                BkLogger.Logger.Instance.WriteLog(DeviceUseClientNumber, "#" + DeviceUseClientNumber + " RxTimer elapsed, signal generation stopped. " + errLog);
            }
            // The label is reset even when nothing was stopped.
            UpdateLabel(DeviceUseClientNumber, "Ready");
        }
    }
}
