/*
 * Serves the client of one listening port: BkClientHandler parses CONFIG messages into analyzer or
 * generator settings, runs the measurement or generation on CMDRUN, returns results on FETCH_ and
 * stops continuous generation on CMDSTOP. It replies with OK or NG text over the socket. The first
 * SetClient call loads per-port path-loss tables, and ReceiveConfig adds their values to the loss
 * the client sends. Access to the instruments goes through semaphores chosen by the UseDualPort
 * setting; Run takes them and releases them, or GenerateStop does for continuous generation.
 * Program starts the Windows Forms application with MainForm.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BkLiteServer
{
    /// <summary>
    /// One instance per listening port lives as long as the server, so its settings, results and
    /// calibration tables carry over from one connection to the next; the current connection is
    /// whichever socket SetClient set last.
    /// </summary>
    class BkClientHandler
    {
        private const int MAX_BUFFER = 8092;
        private MainForm mainWindow;
        public Socket socket;

        private IPEndPoint ClientAddr;
        /// <summary>
        /// Port number minus 3000, so 1 to 8 for the server's ports; it names the log file, the
        /// calibration column and the switch position.
        /// </summary>
        public int DevicePort;
        private SA_CONFIG wlanConfig = new SA_CONFIG();
        private SG_CONFIG sgConfig = new SG_CONFIG();
        private SA_RESULT wlanResult = new SA_RESULT();
        public string CmdType;
        /// <summary>
        /// Set only when every enabled measurement in WlanRun succeeds; SendWlanResult answers NG
        /// while it is false, and each CONFIG clears it.
        /// </summary>
        private bool IsTestSuccess = false;

        /// <summary>
        /// Calibration loss keyed by frequency text, filled once from the main window's tables;
        /// keys are compared as strings, so a lookup must use the same text as the Frequency
        /// column, such as 2412.
        /// </summary>
        Dictionary<string, double> dict_CalVSG = new Dictionary<string, double>();
        Dictionary<string, double> dict_CalVSA = new Dictionary<string, double>();

        public void Init(MainForm wnd)
        {
            this.mainWindow = wnd;
        }

        /// <summary>
        /// Called for every accepted connection, but the tables are read only while the
        /// dictionaries are still empty, so later table changes do not reach this handler.
        /// </summary>
        public void SetClient(Socket s, DataTable vsg_calTable, DataTable vsa_calTable)
        {
            this.socket = s;

            ClientAddr = s.RemoteEndPoint as IPEndPoint;

            IPEndPoint devicePort = s.LocalEndPoint as IPEndPoint;
            // Example: local port 3005 gives DevicePort 5 and calibration column P5.
            DevicePort = devicePort.Port - 3000;

            string log;
            log = ClientAddr.Address.ToString() + "(" + ClientAddr.Port.ToString() + ") connected. to port " + DevicePort.ToString();
            SaveLog(log);
            string calKey = "P" + DevicePort.ToString();

            if (dict_CalVSG.Count() <= 0)
            {
                // Row 0 is skipped and reading stops at the first row with a blank Frequency; a
                // blank loss cell counts as 0, and a repeated frequency makes Dictionary.Add
                // throw.
                for (int i = 1; i < vsg_calTable.Rows.Count; i++)
                {
                    string strLoss = vsg_calTable.Rows[i][calKey].ToString();
                    double loss = 0;
                    if (strLoss != "")
                    {
                        loss = Double.Parse(strLoss);
                    }
                    var freq = vsg_calTable.Rows[i]["Frequency"].ToString();
                    if (freq == "")
                    {
                        break;
                    }
                    dict_CalVSG.Add(freq, loss);
                }
            }

            if (dict_CalVSA.Count() <= 0)
            {
                // Same load for the analyzer table, using the same column and the same stopping
                // rule.
                for (int i = 1; i < vsa_calTable.Rows.Count; i++)
                {
                    string strLoss = vsa_calTable.Rows[i][calKey].ToString();
                    double loss = 0;
                    if (strLoss != "")
                    {
                        loss = Double.Parse(strLoss);
                    }
                    var freq = vsa_calTable.Rows[i]["Frequency"].ToString();
                    if (freq == "")
                    {
                        break;
                    }
                    dict_CalVSA.Add(freq, loss);
                }
            }
        }

        public int GetDevicePortNumber()
        {
            return DevicePort;
        }

        /// <summary>
        /// Returns 0 unless the switch is in use; otherwise it looks up the exact frequency key
        /// and, on a miss, interpolates between the nearest keys found within 100 below and 100
        /// above. Example: with 2400 at 1.0 and 2450 at 2.0, frequency 2412 gives 1.0 + 1.0 / 50 *
        /// 12 = 1.24. The sign is dropped at the end, so -1.24 in the table also yields 1.24.
        /// </summary>
        private double GetVsGLoss(string centerFreq)
        {
            double loss = 0;
            if (mainWindow.config.UseSwitch)
            {
                try
                {
                    // A missing key throws KeyNotFoundException, which sends control to the
                    // neighbour search below.
                    loss = dict_CalVSG[centerFreq];
                }
                catch (Exception ex)
                {
                    loss = 0;
                    int freq0 = 0;
                    int freq1 = 0;
                    // centerFreq must be an integer string; ReceiveConfig truncates the value
                    // before calling, so 2412.5 arrives as 2412.
                    int freq = Int32.Parse(centerFreq);
                    // Searches from freq-1 down to freq-100, so the first hit is the nearest lower
                    // neighbour; the next loop does the same upward.
                    for (int i = freq-1; i > freq-101; i--)
                    {
                        try
                        {
                            var loss0 = dict_CalVSG[i.ToString()];
                            freq0 = i;
                            break;
                        }
                        catch (Exception e)
                        {
                            continue;
                        }
                    }

                    for (int i = freq + 1; i < freq + 101; i++)
                    {
                        try
                        {
                            var loss1 = dict_CalVSG[i.ToString()];
                            freq1 = i;
                            break;
                        }
                        catch (Exception ee)
                        {
                            continue;
                        }
                    }

                    // Without a neighbour on both sides no interpolation is possible, so the loss
                    // is 0 and the miss is logged.
                    if (freq0 == 0 || freq1 == 0)
                    {
                        loss = 0;
                        SaveLog("cannot find loss (" + centerFreq + ") in loss table.");
                        return loss;
                    }
                    double l0 = dict_CalVSG[freq0.ToString()];
                    double l1 = dict_CalVSG[freq1.ToString()];
                    loss = l0 + (l1 - l0) / (freq1 - freq0) * (freq - freq0);
                }
            }
            loss = Math.Abs(loss);
            return loss;
        }

        /// <summary>
        /// Same lookup, interpolation and sign handling as GetVsGLoss, but against the analyzer
        /// calibration table; used for WIFI_TX configurations.
        /// </summary>
        private double GetVsALoss(string centerFreq)
        {
            double loss = 0;
            if (mainWindow.config.UseSwitch)
            {
                try
                {
                    loss = dict_CalVSA[centerFreq];
                }
                catch (Exception ex)
                {
                    loss = 0;
                    int freq0 = 0;
                    int freq1 = 0;
                    int freq = Int32.Parse(centerFreq);
                    for (int i = freq-1; i > freq-101; i--)
                    {
                        try
                        {
                            var loss0 = dict_CalVSA[i.ToString()];
                            freq0 = i;
                            break;
                        }
                        catch (Exception e)
                        {
                            continue;
                        }
                    }

                    for (int i = freq + 1; i < freq + 101; i++)
                    {
                        try
                        {
                            var loss1 = dict_CalVSA[i.ToString()];
                            freq1 = i;
                            break;
                        }
                        catch (Exception e)
                        {
                            continue;
                        }
                    }

                    if (freq0 == 0 || freq1 == 0)
                    {
                        loss = 0;
                        SaveLog("cannot find loss (" + centerFreq + ") in loss table.");
                        return loss;
                    }
                    double l0 = dict_CalVSA[freq0.ToString()];
                    double l1 = dict_CalVSA[freq1.ToString()];
                    loss = l0 + (l1 - l0) / (freq1 - freq0) * (freq - freq0);
                }
            }
            loss = Math.Abs(loss);
            return loss;
        }

        /// <summary>
        /// Parses a CONFIG message into wlanConfig for WIFI_TX or into sgConfig for WIFI_RX and
        /// replies OK or NG with the last error. All settings, the previous result and
        /// IsTestSuccess are cleared first, so a failed CONFIG leaves defaults rather than the
        /// previous test's values.
        /// </summary>
        public void ReceiveConfig(string data)
        {
            wlanConfig.Clear();
            wlanResult.clear();
            sgConfig.Clear();
            IsTestSuccess = false;

            string errorMsg = "";
            // Fields 0 to 14 each end at a comma and field 15 is everything after the fifteenth
            // comma; field 0 is the command word and field 1 the test type.
            string[] strParam = new string[16];


            bool valid = true;
            int st = 0;
            // An empty field becomes null. An empty field before index 14, or fewer than fifteen
            // commas, marks the message invalid and stops splitting, leaving the later fields
            // null; only field 14 may be empty, and the WIFI_TX branch then reports it.
            for (int i = 0; i < 15; i++)
            {
                int ed = data.IndexOf(',', st);
                if (ed < 0)
                {
                    valid = false;
                    break;
                }
                strParam[i] = (ed > st) ? data.Substring(st, ed - st) : null;
                if (i != 14) if (strParam[i] == null)
                    {
                        valid = false;
                        break;
                    }
                st = ed + 1;
            }
            // When splitting stopped early, st still points at the field where it stopped, so
            // field 15 receives the rest of the message from there.
            strParam[15] = data.Substring(st);

            try
            {
                // WIFI_TX layout: 2 standard, 3 bandwidth, 5 center frequency, 6 reference level,
                // 7 loss, 8 EVM option, 9 capture length, 11 to 13 measurement flags, 14 averaging
                // count. Bandwidth and frequency are multiplied by 1e6, so 20 and 2412 become 2e7
                // and 2.412e9.
                if (strParam[1] == "WIFI_TX")
                {
                    this.wlanConfig.type = strParam[1];
                    this.wlanConfig.standard = GetStandard(strParam[2]);
                    if (strParam[3] != null) wlanConfig.channelBandwidth = Double.Parse(strParam[3]) * 1e6;
                    else
                    {
                        errorMsg = "bandwidth is null!";
                        SaveLog(errorMsg);
                        valid = false;
                    }
                    if (strParam[5] != null) wlanConfig.centerFrequency = Double.Parse(strParam[5]) * 1e6;
                    else
                    {
                        errorMsg = "center frequency is null!";
                        SaveLog(errorMsg);
                        valid = false;
                    }
                    if (strParam[6] != null) wlanConfig.referenceLevel = Double.Parse(strParam[6]);
                    else
                    {
                        errorMsg = "reference level is null!";
                        SaveLog(errorMsg);
                        valid = false;
                    }
                    if (strParam[7] != null)
                    {
                        // The table key is the integer part of field 5 as sent, before scaling, so
                        // 2412.7 looks up 2412; the table loss is added to the client's loss.
                        var freq = ((int)Double.Parse(strParam[5])).ToString();
                        double tempLoss = GetVsALoss(freq);
                        wlanConfig.loss = Double.Parse(strParam[7]) + tempLoss;
                        SaveLog("loss = " + strParam[7] + ", internal loss=" + tempLoss);
                    }
                    if (strParam[8] != null) wlanConfig.EvmOption = Int32.Parse(strParam[8]);
                    // Divided by 1000, so 5 becomes 0.005.
                    if (strParam[9] != null) wlanConfig.captureLength = Double.Parse(strParam[9]) / 1000.0;
                    // A flag is on only for the exact text 1; any other value, or an empty field,
                    // leaves that measurement off.
                    this.wlanConfig.UsePower = (strParam[11] == "1") ? true : false;
                    this.wlanConfig.UseEvm = (strParam[12] == "1") ? true : false;
                    this.wlanConfig.UseMask = (strParam[13] == "1") ? true : false;
                    if (strParam[14] != null) wlanConfig.averagingCount = Int32.Parse(strParam[14]);
                    else
                    {
                        errorMsg = "averaging count is null!";
                        SaveLog(errorMsg);
                        valid = false;
                    }
                }
                else if (strParam[1] == "WIFI_RX")
                {
                    // WIFI_RX layout: 2 standard, 3 bandwidth, 4 waveform file, 5 center
                    // frequency, 6 power, 7 loss, 10 packet count, where -1 asks for continuous
                    // generation.
                    this.sgConfig.type = strParam[1];
                    this.sgConfig.standard = GetStandard(strParam[2]);
                    if (strParam[3] != null) sgConfig.channelBandwidth = Double.Parse(strParam[3]) * 1e6;
                    else
                    {
                        errorMsg = "bandwidth is null!";
                        SaveLog(errorMsg);
                        valid = false;
                    }
                    if (strParam[4] != null) sgConfig.RxFileName = strParam[4];
                    else
                    {
                        errorMsg = "Rf file name is null!";
                        SaveLog(errorMsg);
                        valid = false;
                    }
                    if (strParam[5] != null) sgConfig.centerFrequency = Double.Parse(strParam[5]) * 1e6;
                    else
                    {
                        errorMsg = "center frequency is null!";
                        SaveLog(errorMsg);
                        valid = false;
                    }
                    if (strParam[6] != null) sgConfig.power = Double.Parse(strParam[6]);
                    else
                    {
                        errorMsg = "power is null!";
                        SaveLog(errorMsg);
                        valid = false;
                    }
                    if (strParam[7] != null)
                    {
                        // Same truncated key as the TX branch, but looked up in the generator
                        // table.
                        var freq = ((int)Double.Parse(strParam[5])).ToString();
                        double tempLoss = GetVsGLoss(freq);
                        sgConfig.loss = Double.Parse(strParam[7]) + tempLoss;
                        SaveLog("loss = " + strParam[7] + ", internal loss=" + tempLoss);
                    }
                    else
                    {
                        errorMsg = "loss is null!";
                        SaveLog(errorMsg);
                        valid = false;
                    }
                    if (strParam[10] != null) sgConfig.packetCount = Int32.Parse(strParam[10]);
                    else
                    {
                        errorMsg = "bandwidth is null!";
                        SaveLog(errorMsg);
                        valid = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any parse failure, such as non-numeric text, skips the remaining fields, and its
                // message becomes the NG reason.
                errorMsg = ex.Message;
                SaveLog(errorMsg);
                valid = false;
            }

            // The reply carries only the last error recorded; when only the field split failed,
            // the reason is empty and the reply is NG followed by a bare comma.
            if (valid) SendAck("OK\n");
            else SendAck(string.Format("NG,{0}\n", errorMsg));
        }



        /// <summary>
        /// Maps the client's standard token to the RFmx WLAN standard; tokens are case-sensitive,
        /// and an unknown or missing token falls back to 802.11a/g OFDM.
        /// </summary>
        private NationalInstruments.RFmx.WlanMX.RFmxWlanMXStandard GetStandard(string standard)
        {
            NationalInstruments.RFmx.WlanMX.RFmxWlanMXStandard ret = NationalInstruments.RFmx.WlanMX.RFmxWlanMXStandard.Standard80211agOfdm;
            switch (standard)
            {
                case "11B":
                    ret = NationalInstruments.RFmx.WlanMX.RFmxWlanMXStandard.Standard80211b;
                    break;
                case "11AG":
                    ret = NationalInstruments.RFmx.WlanMX.RFmxWlanMXStandard.Standard80211agOfdm;
                    break;
                case "11N":
                    ret = NationalInstruments.RFmx.WlanMX.RFmxWlanMXStandard.Standard80211nMixed;
                    break;
                case "11AC":
                    ret = NationalInstruments.RFmx.WlanMX.RFmxWlanMXStandard.Standard80211acMixed;
                    break;
                case "11AX":
                    ret = NationalInstruments.RFmx.WlanMX.RFmxWlanMXStandard.Standard80211axMixed;
                    break;
                default:
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Sends the text as UTF-8 and logs it only when the send succeeds; a send failure is
        /// swallowed, so callers are not told that the reply was lost.
        /// </summary>
        public void SendAck(string msg)
        {
            Byte[] sendBuffer = Encoding.UTF8.GetBytes(msg);
            try
            {
                socket.Send(sendBuffer, sendBuffer.Length, SocketFlags.None);
                SaveLog(msg);
            }
            catch (Exception ex)
            {
            }
        }

        public void WaitingDevice(string type)
        {
            if (mainWindow.config.UseDualPort)
            {
            }
        }
        /// <summary>
        /// Runs the test named by CMDRUN after taking an instrument semaphore, waiting at most
        /// WaitingTimeout seconds. On timeout it replies NG itself and returns early; otherwise the
        /// OK or NG reply is sent at the end. UseDualPort picks either the instrument's own
        /// semaphore or the single MainForm semaphore. An unknown type leaves ok false and replies
        /// NG with an empty reason.
        /// </summary>
        public void Run(string type)
        {
            bool ok = false;
            string error = "";

            switch (type)
            {
                case "WIFI_TX":
                    {
                        mainWindow.UpdateLabel(DevicePort, "Waiting..");
                        if (mainWindow.config.UseDualPort)
                        {
                            // WaitOne takes milliseconds, hence the factor 1000; a timeout of 30
                            // waits 30000 ms.
                            if (!BkWlanAnalyzer.semaphore.WaitOne(mainWindow.config.WaitingTimeout * 1000))
                            {
                                error = "waiting timeout !";
                                SaveLog(error);
                                SendAck(string.Format("NG,{0}\n", error));
                                mainWindow.UpdateLabel(DevicePort, "Ready");
                                return;
                            }
                        }
                        else
                        {
                            if (!MainForm.semaphore.WaitOne(mainWindow.config.WaitingTimeout * 1000))
                            {
                                error = "waiting timeout !";
                                SaveLog(error);
                                SendAck(string.Format("NG,{0}\n", error));
                                mainWindow.UpdateLabel(DevicePort, "Ready");
                                return;
                            }
                        }
                        try
                        {
                            SaveLog("semaphore set."); mainWindow.UpdateLabel(DevicePort, "Ready");
                            SaveLog(" Fetch 시작합니다.");
                            // The switch position drops by 2 per device: DevicePort 1 selects 16,
                            // 2 selects 14 and 8 selects 2.
                            int selectPort = (16 - (2 * (DevicePort - 1)));
                            mainWindow.SetSwitch(selectPort);
                            mainWindow.UpdateLabel(DevicePort, "Run..");
                            ok = WlanRun(ref error);
                            if (!ok)
                            {
                                SaveLog("장비 연결을 종료합니다.");
                                // A failed run closes the analyzer session, even in the persistent
                                // connection mode where WlanRun would otherwise keep it open.
                                BkWlanAnalyzer.Instance.CloseWlanSASession();
                            }
                            SaveLog(" Fetch 종료");
                            mainWindow.UpdateLabel(DevicePort, "Ready");
                        }
                        catch (Exception ex)
                        {
                            // An exception here is only logged, so the reply is NG with whatever
                            // error WlanRun had set.
                            SaveLog(ex.Message);
                        }
                        finally
                        {
                            // Releases the same semaphore the wait above took; this relies on
                            // UseDualPort not changing during the run.
                            if (mainWindow.config.UseDualPort)
                            {
                                BkWlanAnalyzer.semaphore.Release();
                            }
                            else
                            {
                                MainForm.semaphore.Release();
                            }
                            SaveLog("semaphore released.");
                        }
                        break;
                    }
                // With packetCount -1 the generator keeps running after StartGeneration returns.
                // The semaphore stays held, RxTimer is started and DeviceUseClientNumber records
                // this port; a later CMDSTOP on this handler stops generation and releases the
                // semaphore.
                case "WIFI_RX":
                    {
                        mainWindow.UpdateLabel(DevicePort, "Waiting");
                        SaveLog(" Rx Generation 대기중");
                        if (mainWindow.config.UseDualPort)
                        {
                            if (!BkSignalGenerator.semaphore.WaitOne(mainWindow.config.WaitingTimeout * 1000))
                            {
                                error = "waiting timeout !";
                                SaveLog(error);
                                SendAck(string.Format("NG,{0}\n", error));
                                mainWindow.UpdateLabel(DevicePort, "Ready");
                                return;
                            }
                        }
                        else
                        {
                            if (!MainForm.semaphore.WaitOne(mainWindow.config.WaitingTimeout * 1000))
                            {
                                error = "waiting timeout !";
                                SaveLog(error);
                                SendAck(string.Format("NG,{0}\n", error));
                                mainWindow.UpdateLabel(DevicePort, "Ready");
                                return;
                            }
                        }
                        try
                        {
                            SaveLog("semaphore get.");
                            mainWindow.UpdateLabel(DevicePort, "Ready");
                            int selectPort = (16 - (2 * (DevicePort - 1)));
                            mainWindow.SetSwitch(selectPort);
                            string logLog = string.Format(" Frequency : {0}, Power : {1}, Bandwidth ; {2}, WaveformCount : {3}"
                                , sgConfig.centerFrequency, sgConfig.power, sgConfig.channelBandwidth, sgConfig.packetCount);
                            SaveLog(logLog);
                            string errLog = "";
                            try
                            {
                                {
                                    mainWindow.UpdateLabel(DevicePort, "Run..");
                                    // Passes the combined loss from CONFIG to the generator along
                                    // with the waveform file and level; errLog carries any failure
                                    // reason into the NG reply.
                                    ok = BkSignalGenerator.Instance.StartGeneration(DevicePort, sgConfig.RxFileName, sgConfig.centerFrequency, sgConfig.power, sgConfig.channelBandwidth, sgConfig.packetCount, sgConfig.loss, ref errLog);
                                    if (ok)
                                    {
                                        SaveLog("Signal generation is complete.");
                                    }
                                    else
                                    {
                                        error = errLog;
                                        SaveLog(" StartGeneration Error : " + errLog);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                error = " WlanRun _RX>> " + ex.Message;
                                SaveLog(error);
                                ok = false;
                            }

                            if (ok && sgConfig.packetCount == -1)
                            {
                                mainWindow.UpdateLabel(DevicePort, "Run..");
                                mainWindow.RxTimer.Start();
                                SaveLog("Rx Timer started.");
                                mainWindow.DeviceUseClientNumber = DevicePort;
                            }
                        }
                        catch (Exception ex)
                        {
                            SaveLog(ex.Message);
                        }
                        finally
                        {
                            // Releases only when generation failed or was finite; a successful
                            // continuous run keeps the semaphore for GenerateStop.
                            if (!ok || sgConfig.packetCount != -1)
                            {
                                if (mainWindow.config.UseDualPort)
                                {
                                    BkSignalGenerator.semaphore.Release();
                                }
                                else
                                {
                                    MainForm.semaphore.Release();
                                }
                                SaveLog("semaphore released.");
                                mainWindow.UpdateLabel(DevicePort, "Ready");
                            }
                        }
                        break;
                    }
                default:
                    break;
            }

            // Both test types reach this point unless the wait timed out; the reply reflects ok
            // and the last error text.
            if (ok)
            {
                SendAck("OK\n");
            }
            else
            {
                SendAck(string.Format("NG,{0}\n", error));
            }
        }


        /// <summary>
        /// Runs the enabled measurements in the order EVM, power, mask, each one loading wlanConfig
        /// into the analyzer, configuring it and fetching into wlanResult. The first failure
        /// returns false with a reason in error. IsTestSuccess becomes true only after every
        /// enabled measurement succeeds, and it also becomes true when no measurement is enabled.
        /// </summary>
        private bool WlanRun(ref string error)
        {
            bool ok = true;
            string errmsg = "";
            IsTestSuccess = false;
            try
            {
                // Initializes the instrument unless the persistent connection option is on and the
                // analyzer is already connected; with the option off, it connects on every run.
                if (!BkWlanAnalyzer.Instance.GetConnectionOption() || (BkWlanAnalyzer.Instance.GetConnectionOption() && !BkWlanAnalyzer.Instance.GetConnected()))
                {
                    SaveLog("장비에 연결합니다.");
                    ok = BkWlanAnalyzer.Instance.InitializeInstr(ref errmsg);
                    if (!ok)
                    {
                        error = "device initializing error! : " + errmsg;
                        SaveLog(error);
                        // Early returns skip the session close at the end of this method; Run
                        // closes the session itself when this returns false.
                        return false;
                    }
                }

                if (wlanConfig.UseEvm)
                {
                    SaveLog("EVM 측정...");
                    BkWlanAnalyzer.Instance.InitializeVariables(wlanConfig);
                    ok = BkWlanAnalyzer.Instance.ConfigureWlanEvm(ref errmsg);
                    if (!ok)
                    {
                        error = "configure wlan EVM error : " + errmsg;
                        SaveLog(" ConfigureWlanEvm : " + errmsg);
                        return false;
                    }
                    ok = BkWlanAnalyzer.Instance.FetchEvm(DevicePort, ref wlanResult);
                    if (!ok)
                    {
                        error = "fetch EVM error : " + wlanResult.errorMsg;
                        SaveLog(" FetchEvm : " + wlanResult.errorMsg);
                        return false;
                    }
                }
                if (wlanConfig.UsePower)
                {
                    SaveLog("Power 측정...");
                    BkWlanAnalyzer.Instance.InitializeVariables(wlanConfig);
                    ok = BkWlanAnalyzer.Instance.ConfigureWlanPower(ref errmsg);
                    if (!ok)
                    {
                        error = "configure wlan power error : " + errmsg;
                        SaveLog(" ConfigureWlanPower : " + errmsg);
                        return false;
                    }
                    ok = BkWlanAnalyzer.Instance.FetchPower(ref wlanResult);
                    if (!ok)
                    {
                        error = "fetch power error : " + wlanResult.errorMsg;
                        SaveLog(" FetchPower : " + wlanResult.errorMsg);
                        return false;
                    }
                }
                if (wlanConfig.UseMask)
                {
                    SaveLog("Mask 측정...");
                    BkWlanAnalyzer.Instance.InitializeVariables(wlanConfig);
                    ok = BkWlanAnalyzer.Instance.ConfigureWlanSem(ref errmsg);
                    if (!ok)
                    {
                        error = "configure wlan sem error : " + errmsg;
                        SaveLog("ConfigureWlanSem : " + errmsg);
                        return false;
                    }
                    ok = BkWlanAnalyzer.Instance.FetchSem(ref wlanResult);
                    if (!ok)
                    {
                        error = "fetch sem error : " + wlanResult.errorMsg;
                        SaveLog("FetchSem : " + wlanResult.errorMsg);
                        return false;
                    }
                }
                IsTestSuccess = true;
            }
            catch (Exception e)
            {
                error = "#" + DevicePort + " WlanRun _TX>> " + e.Message;
                SaveLog(error);
                ok = false;
            }
            // Without the persistent connection option, the session is closed after each run that
            // reaches this point, including runs that threw.
            if (!BkWlanAnalyzer.Instance.GetConnectionOption())
            {
                BkWlanAnalyzer.Instance.CloseWlanSASession();
                SaveLog("장비 연결 종료.");
            }
            return ok;
        }

        /// <summary>
        /// Answers FETCH_ only for a WIFI_TX configuration and sends nothing for other types. The
        /// reply is RESULT followed by fifteen comma-terminated values: seven summary results, then
        /// eight mask values, which are zeros when the mask was not measured.
        /// </summary>
        public void SendWlanResult()
        {
            if(wlanConfig.type == "WIFI_TX")
            {
                if (!IsTestSuccess)
                {
                    SendAck("NG\n");
                    return;
                }
                
                string sLog = "";
                sLog += wlanResult.averagePowerMean.ToString() + "," + wlanResult.compositeRmsEvmMean.ToString()
                    + "," + wlanResult.frequencyErrorMean.ToString() + "," + wlanResult.symbolClockErrorMean.ToString()
                    + "," + wlanResult.spectralFlatnessMargin.ToString() + "," + wlanResult.relativeIQOriginOffsetMean.ToString()
                    + "," + wlanResult.mcsIndex.ToString() + ",";


                string str = "";
                // Lower offset margins go out in reverse index order from 3 to 0, with blanks past
                // the available count, so two margins a and b give ,,b,a, ; the upper margins are
                // bounded by the lower array's count.
                if (wlanConfig.UseMask && wlanResult.lowerOffsetMargin != null)
                {
                    int availableCount = wlanResult.lowerOffsetMargin.Count();
                    for (int i = 3; i >= 0; i--)
                    {
                        if (i < availableCount) str += wlanResult.lowerOffsetMargin[i] + ",";
                        else str += ",";
                    }
                    // 802.11b sends two upper margins plus ramp rise and fall times, and other
                    // standards send four upper margins, so both layouts have eight values.
                    if (wlanConfig.standard == NationalInstruments.RFmx.WlanMX.RFmxWlanMXStandard.Standard80211b)
                    {
                        for (int i = 0; i < 2; i++)
                        {
                            if (i < availableCount) str += wlanResult.upperOffsetMargin[i] + ",";
                            else str += ",";
                        }
                        str += wlanResult.RampRiseTimeMean + ",";
                        str += wlanResult.RampFallTimeMean + ",";
                    }
                    else
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            if (i < availableCount) str += wlanResult.upperOffsetMargin[i] + ",";
                            else str += ",";
                        }
                    }
                }
                else
                {
                    // Placeholders keep the field count fixed; for 802.11b the last two slots
                    // still carry the ramp times.
                    str = "0,0,0,0,0,0,0,0,";
                    if (wlanConfig.standard == NationalInstruments.RFmx.WlanMX.RFmxWlanMXStandard.Standard80211b)
                    {
                        str = "0,0,0,0,0,0," + wlanResult.RampRiseTimeMean + "," + wlanResult.RampFallTimeMean + ",";
                    }
                }
                sLog += str;

                string sendMessage = "RESULT," + sLog + "\n";
                Byte[] sendBuffer = Encoding.UTF8.GetBytes(sendMessage);
                // This send is not inside a try block as in SendAck, so a socket error propagates
                // to the caller.
                socket.Send(sendBuffer, sendBuffer.Length, SocketFlags.None);

                string logPrefix = "To #" + DevicePort.ToString() + " ";
                SaveLog(logPrefix + "SendWlanResultTX >> " + sendMessage);
            }
        }
        /// <summary>
        /// Stops only continuous generation (packetCount -1) while the generator reports itself
        /// occupied, then releases the semaphore Run kept and stops RxTimer. It replies OK in every
        /// case, even when nothing was running or stopping failed.
        /// </summary>
        public void GenerateStop()
        {
            string errLog = "";

            if (sgConfig.packetCount == -1)
            {
                if (BkSignalGenerator.Instance.GetOccupied())
                {
                    try
                    {
                        {
                            bool ok = BkSignalGenerator.Instance.StopGeneration(ref errLog);
                            if (ok)
                            {
                                SaveLog("Signal Generating is stopped.");
                            }
                            else
                            {
                                SaveLog(errLog);
                            }
                        }
                        // Pairs with the wait in Run for a continuous WIFI_RX, and happens even
                        // when StopGeneration reports failure.
                        if (mainWindow.config.UseDualPort)
                        {
                            BkSignalGenerator.semaphore.Release();
                        }
                        else
                        {
                            MainForm.semaphore.Release();
                        }
                        SaveLog("semaphore released.");

                    }
                    catch (Exception ex)
                    {
                        SaveLog("StopGeneration Error : " + ex.Message);
                    }
                    finally
                    {
                        // The timer is stopped and the label reset even when stopping threw.
                        mainWindow.RxTimer.Stop();
                        SaveLog("RxTimr stopped.");
                        mainWindow.UpdateLabel(DevicePort, "Ready");
                    }
                }
            }
            Byte[] sendBuffer = Encoding.UTF8.GetBytes("OK\n");
            socket.Send(sendBuffer, sendBuffer.Length, SocketFlags.None);
        }

        public void ReleaseLock()
        {
        }


        /// <summary>
        /// Called from the server's Stop; closing the socket makes a pending Receive in the
        /// connection loop throw, which ends that loop.
        /// </summary>
        public void Close()
        {
            if (socket != null)
            {
                socket.Close();
            }
        }

        /// <summary>
        /// Writes only when SaveLogToFile is on; with a positive DevicePort the logger writes to
        /// both the per-device file and the common file.
        /// </summary>
        public void SaveLog(string log)
        {
            if (mainWindow.config.SaveLogToFile)
            {
                BkLogger.Logger.Instance.WriteLog(DevicePort, "#" + DevicePort + " " + log);
            }
        }

        /// <summary>
        /// Prints a timestamped gray line, then sets the console color to white.
        /// </summary>
        void ConsoleDebug(string log)
        {
            Console.ForegroundColor = ConsoleColor.Gray;
            string log1 = DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss:fff] ") + log;
            Console.WriteLine(log1);
            Console.ForegroundColor = ConsoleColor.White;
        }
    }

    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment; Application.Run blocks until MainForm
        /// closes.
        /// </summary>
        [STAThread]
        static void Main()
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            System.Windows.Forms.Application.Run(new MainForm());
        }
    }
}
