/*
 * Drives one NI-RFSG signal generator for the server. A caller first sets the resource name and
 * the main window. StartGeneration then reads an I/Q waveform text file, opens a driver session,
 * sets frequency, power plus cable loss and the repeat count, downloads the waveform and starts
 * output. With a finite repeat count it polls until generation completes and closes the session
 * itself. With -1 it returns while the generator keeps running, and StopGeneration later turns
 * output off and closes the session. The session and the occupied flag live on the shared
 * Instance, so these calls all act on one generator.
 */
namespace BkLiteServer
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Windows.Forms;
    using BkLogger;
    using NationalInstruments.ModularInstruments.NIRfsg;
    using mcl_SolidStateSwitch_NET45;

    public sealed class BkSignalGenerator
    {
        #region Singleton
        static BkSignalGenerator instance = null;
        static readonly object padlock = new object();
        /// <summary>
        /// Creates the shared object on first use. The lock on padlock ensures that concurrent
        /// first calls all get the same object.
        /// </summary>
        public static BkSignalGenerator Instance
        {
            get
            {
                lock (padlock)
                {
                    if (instance == null)
                        instance = new BkSignalGenerator();

                    return instance;
                }
            }
        }
        #endregion

        /// <summary>
        /// Holds the open driver session from StartGeneration until cleanup, and is null otherwise.
        /// StopGeneration checks it for null to decide whether anything needs closing.
        /// </summary>
        NIRfsg _rfsgSession;

        public static Semaphore semaphore = new Semaphore(1, 1);
        /// <summary>
        /// Set to true only after the session opens and to false when it is closed. It stays true
        /// while an infinite-repeat generation runs on after StartGeneration has returned.
        /// </summary>
        public bool bRFSgOccupied = false;

        /// <summary>
        /// Must be set through SetMainWindow before StartGeneration, because StartGeneration reads
        /// config from it for port selection and file logging.
        /// </summary>
        MainForm mainWindow;

        /// <summary>
        /// Written to the session's selected ports only when the main window config marks the RF
        /// port as selectable.
        /// </summary>
        string SelectedPort = "if0";
        string ResourceName;

        public BkSignalGenerator()
        {
            ReadCableLoss();
        }

        public void SetConfig(string resourceName)
        {
            ResourceName = resourceName;
        }

        public void SetMainWindow(MainForm wnd)
        {
            mainWindow = wnd;
        }

        private void ReadCableLoss() { }

        public bool GetOccupied()
        {
            return bRFSgOccupied;
        }
        /// <summary>
        /// client_idx only tags log lines. The method returns true on success and puts a message in
        /// errorMsg on failure. The early failures (missing file, empty resource name, session open
        /// error) return before the GC.Collect at the end.
        /// </summary>
        public bool StartGeneration(int client_idx, string iqFileName, double frequency, double power, double signalBandwidth, int waveformRepeatCount, double loss, ref string errorMsg)
        {
            bool result = true;
            try
            {
                // Lets the window handle pending messages before the blocking file and driver work
                // begins.
                Application.DoEvents();

                double sampleRate;

                #region parse iq file
                // The name is resolved against the waveform folder under the current directory.
                // After normalisation it must still lie inside that folder, so a name like
                // "..\x.txt" that escapes it is reported the same way as a missing file.
                string waveformDir = Path.GetFullPath(Environment.CurrentDirectory + "\\waveform");
                string iqFile = Path.GetFullPath(Path.Combine(waveformDir, iqFileName));
                string waveformPrefix = waveformDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!iqFile.StartsWith(waveformPrefix, StringComparison.OrdinalIgnoreCase) || !File.Exists(iqFile))
                {
                    errorMsg = iqFileName + " 파일을 찾을 수 없습니다.";
                    return false;
                }

                string[] iqLines = File.ReadAllLines(iqFile);
                sampleRate = double.Parse(iqLines[0]);
                int iqLineNumberMinusOne = iqLines.Length / 2 - 1;
                if (iqLineNumberMinusOne == 0)
                    throw new ArgumentException("Waveform file contains no data", iqFile);
                // A fixed gain applied before the arbitrary waveform filter, the same for every
                // waveform.
                double powerdb = -1.5;
                double[] I = new double[iqLineNumberMinusOne],
                          Q = new double[iqLineNumberMinusOne];
                for (int row = 0; row < iqLineNumberMinusOne; row++)
                {
                    I[row] = double.Parse(iqLines[row * 2 + 2]);
                    Q[row] = double.Parse(iqLines[row * 2 + 3]);
                }
                #endregion

                if (this.ResourceName == "")
                {
                    errorMsg = "Resource name is null!";
                    return false;
                }

                #region initiate RFSG
                try
                {
                    _rfsgSession = new NIRfsg(this.ResourceName, true, true);
                    bRFSgOccupied = true;
                }
                catch (Exception ex)
                {
                    errorMsg = "Init Generator >> " + ex.Message;
                    return false;
                }

                string portList = _rfsgSession.SignalPath.AvailablePorts;
                Console.WriteLine("portlist : " + portList);
                // Port selection is optional; the available port list above is only printed to the
                // console.
                if (mainWindow.config.RFPortSelectable)
                {
                    _rfsgSession.SignalPath.SelectedPorts = SelectedPort;
                }

                // Routes driver warnings to the logger. Before each close, the handler is removed
                // using a new delegate with the same target and method, which C# treats as equal
                // to the one added.
                this._rfsgSession.DriverOperation.Warning += new EventHandler<RfsgWarningEventArgs>(this.DriverOperation_Warning);
                this._rfsgSession.Arb.IQRate = sampleRate;
                this._rfsgSession.RF.PowerLevelType = RfsgRFPowerLevelType.AveragePower;
                this._rfsgSession.Arb.PreFilterGain = powerdb;
                this._rfsgSession.Arb.DataTransfer.DirectDownloadEnabled = true;

                BkLogger.Logger.Instance.WriteLog(0, "power : " + power.ToString() + ", loss : " + loss.ToString());
                // Asks for power plus loss, so power -10 with loss 2 configures a level of -8. The
                // raw values are logged just before.
                this._rfsgSession.RF.Configure(frequency, power + loss);
                this._rfsgSession.Arb.GenerationMode = RfsgWaveformGenerationMode.ArbitraryWaveform;
                this._rfsgSession.Arb.SignalBandwidth = signalBandwidth;


                // Allocates exactly the parsed sample count under the name "waveform", and the
                // finite path clears it later under that same name.
                _rfsgSession.Arb.AllocateWaveform("waveform", iqLineNumberMinusOne);
                _rfsgSession.Arb.WriteWaveform("waveform", I, Q);

                // and enable repeating the waveform
                if (waveformRepeatCount == -1) // infinite
                {
                    this._rfsgSession.Arb.IsWaveformRepeatCountFinite = false;
                }
                else
                {
                    this._rfsgSession.Arb.IsWaveformRepeatCountFinite = true;
                    this._rfsgSession.Arb.WaveformRepeatCount = waveformRepeatCount;
                }

                if (mainWindow.config.SaveLogToFile)
                { BkLogger.Logger.Instance.WriteLog(client_idx, "signal bandwidth : " + this._rfsgSession.Arb.SignalBandwidth.ToString()); }
                this._rfsgSession.Initiate();

                if (mainWindow.config.SaveLogToFile)
                { BkLogger.Logger.Instance.WriteLog(client_idx, "Start signal generation .. "); }
                #endregion

                #region wait
                // In infinite mode it returns true at once. The session stays open and occupied
                // until StopGeneration closes it.
                if (waveformRepeatCount == -1)
                {
                    result = true;
                }
                else
                {
                    // Polls with no delay until the status is Complete or the first exception
                    // occurs, whose message goes to errorMsg. The cleanup below runs in either
                    // case.
                    while (true)
                    {
                        try
                        {
                            var read = this._rfsgSession.CheckGenerationStatus();
                            if (read == RfsgGenerationStatus.Complete)
                            {
                                result = true;
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            errorMsg = "Signal Generation status >> " + ex.Message;
                            result = false;
                            break;
                        }
                    }
                    #endregion

                    #region close rfsg
                    // Cleanup order is: clear the waveform, disable output, detach the warning
                    // handler, close, dispose, drop the reference, then clear the occupied flag.
                    this._rfsgSession.Arb.ClearWaveform("waveform");
                    _rfsgSession.RF.OutputEnabled = false;
                    this._rfsgSession.DriverOperation.Warning -= new EventHandler<RfsgWarningEventArgs>(this.DriverOperation_Warning);
                    _rfsgSession.Close();
                    _rfsgSession.Dispose();
                    _rfsgSession = null;
                    this.bRFSgOccupied = false;
                    #endregion
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown after the session opened, during configuration, download or
                // initiation, land here. In that case _rfsgSession still refers to the session, so
                // StopGeneration can still close it.
                errorMsg = "StartGeneration Error! : " + ex.Message;
                result = false;
            }

            GC.Collect();
            return result;
        }

        /// <summary>
        /// Returns true and does nothing when no session is held. Output is disabled before the
        /// close. On any exception the reference and flag are still cleared and false is returned,
        /// so a later StartGeneration begins with no session held.
        /// </summary>
        public bool StopGeneration(ref string errorMsg)
        {
            try
            {
                if (_rfsgSession != null)
                {
                    this._rfsgSession.RF.OutputEnabled = false;
                    this._rfsgSession.DriverOperation.Warning -= new EventHandler<RfsgWarningEventArgs>(this.DriverOperation_Warning);
                    _rfsgSession.Close();
                    _rfsgSession = null;
                    this.bRFSgOccupied = false;
                }
            }
            catch (Exception ex)
            {
                errorMsg = "StopGeneration : " + ex.Message;
                _rfsgSession = null;
                this.bRFSgOccupied = false;
                return false;
            }
            return true;
        }

        private void DriverOperation_Warning(object sender, RfsgWarningEventArgs e)
        {
            // Warnings are logged under client index 0 because the handler does not know which
            // client started generation.
            BkLogger.Logger.Instance.WriteLog(0, e.Message);
        }

        /// <summary>
        /// Each console helper prints a millisecond timestamp such as "[yyyy-MM-dd HH:mm:ss:fff] "
        /// followed by the text, in its own colour. It then resets the foreground colour to white.
        /// </summary>
        void ConsoleError(string log)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            string string_message = DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss:fff] ") + log;
            Console.WriteLine(string_message);
            Console.ForegroundColor = ConsoleColor.White;
        }

        void ConsoleWarn(string log)
        {
            Console.ForegroundColor = ConsoleColor.Blue;
            string string_message = DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss:fff] ") + log;
            Console.WriteLine(string_message);
            Console.ForegroundColor = ConsoleColor.White;
        }

        void ConsoleInfo(string log)
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            string string_message = DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss:fff] ") + log;
            Console.WriteLine(string_message);
            Console.ForegroundColor = ConsoleColor.White;
        }

        void ConsoleDebug(string log)
        {
            Console.ForegroundColor = ConsoleColor.Gray;
            string string_message = DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss:fff] ") + log;
            Console.WriteLine(string_message);
            Console.ForegroundColor = ConsoleColor.White;
        }
    }
}
