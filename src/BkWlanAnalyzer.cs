/*
 * Drives one WLAN signal analyzer through the RFmx InstrMX and WlanMX libraries: it opens an
 * instrument session, applies stored settings for an EVM, transmit-power or spectral-emission-mask
 * measurement, starts it, and later fetches results into an SA_RESULT. The flow is SetConfig and
 * SetMainWindow, then InitializeInstr for the session, InitializeVariables to fill the setting
 * fields from an SA_CONFIG, one Configure method to build and start a measurement, and the
 * matching Fetch method. All of these methods share the instrSession and wlan fields.
 * CloseWlanSASession releases both. InitInstrOnStart runs this whole cycle once per measurement
 * type at startup and leaves a fresh session open.
 */
using NationalInstruments;
using NationalInstruments.RFmx.InstrMX;
using NationalInstruments.RFmx.WlanMX;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace BkLiteServer
{
    /// <summary>
    /// Holds at most one open instrument session and one WLAN signal configuration. The private
    /// fields keep the settings that every Configure method applies and the traces that the fetch
    /// calls return.
    /// </summary>
    public sealed class BkWlanAnalyzer
    {
        /// <summary>
        /// Created lazily by the Instance getter, under padlock, so that concurrent first calls
        /// still build only one object.
        /// </summary>
        private static BkWlanAnalyzer instance = null;
        private static readonly object padlock = new object();
        /// <summary>
        /// Starts with one free slot and allows at most one, so only one holder at a time can pass
        /// through it.
        /// </summary>
        public static System.Threading.Semaphore semaphore = new System.Threading.Semaphore(1, 1);

        /// <summary>
        /// Set by SetConfig and read back by GetConnectionOption; nothing else in this class reads
        /// it.
        /// </summary>
        bool bKeepConnection = false;

        string ResourceName;
        /// <summary>
        /// Applied through SetSelectedPorts only when the main window's config marks the RF port as
        /// selectable.
        /// </summary>
        string SelectedPort = "if0";

        // instrument
        private NationalInstruments.RFmx.InstrMX.RFmxInstrMX instrSession;
        /// <summary>
        /// Replaced by each Configure method with a fresh signal configuration from instrSession.
        /// It is disposed and set to null in CloseWlanSASession, so fetches need a Configure call
        /// on the current session first.
        /// </summary>
        private RFmxWlanMX wlan;

        // SA Config
        //IQPowerEdgeTrigger
        private double centerFrequency;         // Hz
        private double referenceLevel;
        private double externalAttenuation;
        private string frequencyReferenceSource;
        private double frequencyReferenceFrequency;
        private bool iqPowerEdgeEnabled;
        private double iqPowerEdgeLevel;   
        private double triggerDelay;
        private RFmxWlanMXTriggerMinimumQuietTimeMode minimumQuietTimeMode;
        private double minimumQuietTime;

        //acquisition
        private double AcquisitionLength;       // sec
        /// <summary>
        /// Passed as the averaging count to every measurement's averaging setup, whether averaging
        /// is enabled or not.
        /// </summary>
        private int averagingCount = 1;

        // common - standard
        private RFmxWlanMXStandard standard;
        private double channelBandwidth;

        // evm - measurement
        private int measurementOffset;
        /// <summary>
        /// Sent as the maximum measurement length for both the OFDM and the DSSS
        /// modulation-accuracy setups.
        /// </summary>
        private int maximumMeasurementLength;     // symbol

        // evm - advanced
        private RFmxWlanMXOfdmModAccFrequencyErrorEstimationMethod frequencyErrorEstimationMethod;
        private RFmxWlanMXOfdmModAccPhaseTrackingEnabled phaseTrackingEnabled;
        private RFmxWlanMXOfdmModAccAmplitudeTrackingEnabled amplitudeTrackingEnabled;
        private RFmxWlanMXOfdmModAccSymbolClockErrorCorrectionEnabled symbolClockErrorCorrectionEnabled;
        private RFmxWlanMXOfdmModAccAveragingEnabled OfdmModAccAveragingEnabled;
        /// <summary>
        /// 0 - preamble, 1 - pilot
        /// </summary>
        private int evmOption = 1;

        // fetch
        private double timeout;

        // fetch - evm
        private NationalInstruments.ComplexSingle[] pilotConstellation;
        private NationalInstruments.ComplexSingle[] dataConstellation;
        /// <summary>
        /// Filled only on the 802.11b path of FetchEvm, from the DSSS per-chip mean EVM trace.
        /// </summary>
        private NationalInstruments.AnalogWaveform<float> chainRmsEvmPerSubcarrierMean;

        // fetch - power
        private bool autoLevel;
        private double measurementInterval;
        private double maximumMeasurementInterval;
        /// <summary>
        /// Written only by the warm-up power-trace fetch in InitInstrOnStart.
        /// </summary>
        private NationalInstruments.AnalogWaveform<float> power;
        private RFmxWlanMXTxpAveragingEnabled TxpAveragingEnabled;
        private RFmxWlanMXSemAveragingEnabled SemAveragingEnabled;
        private RFmxWlanMXSemAveragingType SemAveragingType;
        private RFmxWlanMXSemSpanAuto spanAuto;
        private double span;           // Hz

        private RFmxWlanMXSemSweepTimeAuto sweepTimeAuto;
        private double sweepTime;       // s
        private RFmxWlanMXSemMaskType maskType;

        // fetch - sem
        private NationalInstruments.Spectrum<float> spectrum;
        /// <summary>
        /// Both spectrum and compositeMask are kept in these fields by FetchSem and are not copied
        /// into SA_RESULT.
        /// </summary>
        private NationalInstruments.Spectrum<float> compositeMask;

        /// <summary>
        /// Must be set through SetMainWindow before InitInstrOnStart or any Configure method runs,
        /// because they read its config and label.
        /// </summary>
        private MainForm mainWindow;

        public BkWlanAnalyzer()
        {
            ReadCableLoss();
        }

        /// <summary>
        /// The lock covers both the null check and the creation, so two threads can't each build an
        /// instance.
        /// </summary>
        public static BkWlanAnalyzer Instance
        {
            get {
                lock (padlock)
                {
                    if (instance == null)
                    {
                        instance = new BkWlanAnalyzer();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Reports a connection only while instrSession holds a session. CloseWlanSASession clears
        /// it to null, so after a close this returns false.
        /// </summary>
        public bool GetConnected()
        {
            return instrSession == null ? false : true;
        }

        /// <summary>
        /// Call before InitializeInstr, which opens the session by this resource name.
        /// </summary>
        public void SetConfig(string resourceName, bool bkeepConn)
        {
            ResourceName = resourceName; 
            bKeepConnection = bkeepConn;
        }
        public bool GetConnectionOption()
        {
            return bKeepConnection;
        }

        public void SetMainWindow(MainForm wnd)
        {
            this.mainWindow = wnd;
        }

        private void ReadCableLoss()
        {
        }        

        /// <summary>
        /// ON Startup, complete instrument initialize completely
        /// </summary>
        /// <returns></returns>
        public bool InitInstrOnStart(ref string errMsg)
        {
            // Startup errors are shown with mainWindow.UpdateLabel from this local message.
            string localErrMsg = "";
            bool bRet;

            // Each of the three warm-up rounds below opens a session, configures and starts one
            // measurement, tries one fetch, and closes again. A failure to open a session stops
            // startup at once.
            bRet = InitializeInstr(ref localErrMsg);
            if (!bRet)
            {
                mainWindow.UpdateLabel(0, localErrMsg);
                return false;
            }
            // InitializeVariables below sets timeout back to 5 s, so the warm-up fetches wait up
            // to 5 s and not 1 s.
            timeout = 1;

            // Fixed startup settings: 5180 MHz center, 20 MHz channel, 802.11ac VHT, 0 dB
            // reference level, no loss, a 500 µs capture and no averaging. They are used only to
            // load each measurement once.
            SA_CONFIG wlanconfig = new SA_CONFIG();
            wlanconfig.centerFrequency = 5180e6;
            wlanconfig.channelBandwidth = 20e6;
            wlanconfig.standard = RFmxWlanMXStandard.Ieee80211acVht;	// Ieee80211acVht = 6,
            wlanconfig.referenceLevel = 0;
            wlanconfig.loss = 0;
            wlanconfig.captureLength = 500e-6;
            wlanconfig.averagingCount = 1;
            this.maximumMeasurementLength = 16;

            BkLogger.Logger.Instance.WriteLog(0, "Initiating EVM module. ... ");
            InitializeVariables(wlanconfig);
            // The result is not checked, so startup goes on to the warm-up fetch whether
            // configuration worked or not.
            ConfigureWlanEvm(ref localErrMsg);
            SA_RESULT resultEvm = new SA_RESULT();
            // Any fetch exception is caught and dropped, because this call only waits for the
            // measurement to load and its values are not used.
            try
            {
                // waiting for setup load
                wlan.OfdmModAcc.Results.FetchCompositeRmsEvm(
                    "",
                    timeout,
                    out resultEvm.compositeRmsEvmMean,
                    out resultEvm.compositeDataRmsEvmMean,
                    out resultEvm.compositePilotRmsEvmMean);
            }
            catch (Exception)
            {
            }
            // Closing here disposes wlan as well, so the power round must reopen the session and
            // rebuild the configuration.
            CloseWlanSASession();


            // The power and mask rounds reuse the settings that InitializeVariables stored above,
            // since they don't call it again.
            BkLogger.Logger.Instance.WriteLog(0, "Initiating POWER module. ... ");
            bRet = InitializeInstr(ref localErrMsg);
            if (!bRet)
            {
                mainWindow.UpdateLabel(0, localErrMsg);
                return false;
            }
            ConfigureWlanPower(ref localErrMsg);
            try
            {
                // waiting for setup load
                wlan.Txp.Results.FetchPowerTrace("", timeout, ref power);
            }
            catch (Exception)
            {
            }
            CloseWlanSASession();


            BkLogger.Logger.Instance.WriteLog(0, "Initiating MASK module. ... ");
            bRet = InitializeInstr(ref localErrMsg);
            if (!bRet)
            {
                mainWindow.UpdateLabel(0, localErrMsg);
                return false;
            }
            ConfigureWlanSem(ref localErrMsg);
            SA_RESULT resultSem = new SA_RESULT();
            try
            {
                // waiting for setup load
                wlan.Sem.Results.FetchMeasurementStatus(
                    "",
                    timeout,
                    out resultSem.measurementStatus);
            }
            catch (Exception)
            {
            }
            CloseWlanSASession();

            // Leaves a newly opened session with no measurement configured. A later Configure call
            // must build the wlan configuration before anything can be fetched.
            bRet = InitializeInstr(ref localErrMsg);
            if (!bRet)
            {
                mainWindow.UpdateLabel(0, localErrMsg);
                return false;
            }
            else
            {
                ConsoleDebug("Initialize Complete.");
            }

            // From here on every fetch waits up to 5 s for results.
            timeout = 5;

            return true;
        }

        /// <summary>
        /// Returns false with errMsg set if the name is empty or if the session constructor throws.
        /// On success instrSession holds the new session.
        /// </summary>
        public bool InitializeInstr(ref string errMsg)
        {
            if (ResourceName == "")
            {
                errMsg = "ResourceName is null!";
                return false;
            }
            try
            {
                instrSession = new NationalInstruments.RFmx.InstrMX.RFmxInstrMX(ResourceName, "");
            }
            catch (Exception e)
            {
                errMsg = "\tFailed to connect " + ResourceName + "\n : " + e.Message;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Copies the caller's frequency, level, loss, standard, capture length, bandwidth, EVM
        /// option and averaging count. Every other setting is reset to a fixed default. With
        /// autoLevel false, the Configure methods apply the reference level directly and don't run
        /// AutoLevel.
        /// </summary>
        public void InitializeVariables(SA_CONFIG wlanconfig)
        {
            centerFrequency = wlanconfig.centerFrequency;
            referenceLevel = wlanconfig.referenceLevel;
            externalAttenuation = wlanconfig.loss;
            frequencyReferenceSource = "OnboardClock";
            // A 10 MHz reference frequency, used together with the onboard clock source.
            frequencyReferenceFrequency = 10000000.0;
            iqPowerEdgeEnabled = true;
            // Trigger level in dB, applied as a relative level with a rising slope by every
            // Configure method.
            iqPowerEdgeLevel = -20.0;
            triggerDelay = 0.0;
            minimumQuietTimeMode = RFmxWlanMXTriggerMinimumQuietTimeMode.Auto;
            minimumQuietTime = 0.000005;
            standard = wlanconfig.standard;
            AcquisitionLength = wlanconfig.captureLength;
            channelBandwidth = wlanconfig.channelBandwidth;
            evmOption = wlanconfig.EvmOption;
            measurementOffset = 0;
            maximumMeasurementLength = 16;
            frequencyErrorEstimationMethod = NationalInstruments.RFmx.WlanMX.RFmxWlanMXOfdmModAccFrequencyErrorEstimationMethod.PreambleAndPilots;
            phaseTrackingEnabled = RFmxWlanMXOfdmModAccPhaseTrackingEnabled.Enabled;
            amplitudeTrackingEnabled = RFmxWlanMXOfdmModAccAmplitudeTrackingEnabled.Disabled;
            symbolClockErrorCorrectionEnabled = RFmxWlanMXOfdmModAccSymbolClockErrorCorrectionEnabled.Enabled;
            OfdmModAccAveragingEnabled = RFmxWlanMXOfdmModAccAveragingEnabled.Enabled;
            averagingCount = wlanconfig.averagingCount;
            timeout = 5.0;
            autoLevel = false;
            // Used only as the AutoLevel interval, which runs only when autoLevel is true.
            measurementInterval = 0.01;
            // A 1 ms maximum interval for the transmit-power measurement.
            maximumMeasurementInterval = 0.001;
            TxpAveragingEnabled = RFmxWlanMXTxpAveragingEnabled.Disabled;
            SemAveragingEnabled = RFmxWlanMXSemAveragingEnabled.Disabled;
            SemAveragingType = RFmxWlanMXSemAveragingType.Rms;
            spanAuto = RFmxWlanMXSemSpanAuto.True;
            span = 66000000.0;
            sweepTimeAuto = RFmxWlanMXSemSweepTimeAuto.True;
            sweepTime = 0.001;
            maskType = RFmxWlanMXSemMaskType.Standard;
        }

        /// <summary>
        /// Configure EVM measurement using RFmxMX, does not init.
        /// </summary>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        public bool ConfigureWlanEvm(ref string errMsg)
        {
            // Needs an open instrSession, which InitializeInstr provides. A new signal
            // configuration replaces any earlier wlan object.
            wlan = NationalInstruments.RFmx.InstrMX.RFmxWlanMXExtension.GetWlanSignalConfiguration(instrSession);
            if(mainWindow.config.RFPortSelectable == true)
            {
                wlan.SetSelectedPorts("", SelectedPort);
            }
            instrSession.ConfigureFrequencyReference("", frequencyReferenceSource, frequencyReferenceFrequency);
            wlan.ConfigureFrequency("", centerFrequency);
            wlan.ConfigureReferenceLevel("", referenceLevel);

            BkLogger.Logger.Instance.WriteLog(0, "ConfigureWlanEvm::externalAttenuation : "+externalAttenuation.ToString());
            wlan.ConfigureExternalAttenuation("", externalAttenuation);
            wlan.ConfigureIQPowerEdgeTrigger(
                "",
                "0",
                RFmxWlanMXIQPowerEdgeTriggerSlope.Rising,
                iqPowerEdgeLevel,
                triggerDelay,
                minimumQuietTimeMode,
                minimumQuietTime,
                RFmxWlanMXIQPowerEdgeTriggerLevelType.Relative,
                iqPowerEdgeEnabled);
            wlan.ConfigureStandard("", standard);
            wlan.ConfigureChannelBandwidth("", channelBandwidth);

            // With the defaults from InitializeVariables, autoLevel is false and the else branch
            // applies referenceLevel.
            if (autoLevel)
            {
                wlan.AutoLevel("", measurementInterval);
            }
            else
            {
                wlan.ConfigureReferenceLevel("", referenceLevel);
            }

            // 802.11b signals use DSSS modulation accuracy with EVM in percent. All other
            // standards use OFDM modulation accuracy.
            if (standard == RFmxWlanMXStandard.Ieee80211B)
            {
                wlan.SelectMeasurements("", RFmxWlanMXMeasurementTypes.DsssModAcc, true);
                wlan.DsssModAcc.Configuration.ConfigureMeasurementLength("", measurementOffset, maximumMeasurementLength);
                wlan.DsssModAcc.Configuration.SetPulseShapingFilterType("", RFmxWlanMXDsssModAccPulseShapingFilterType.Rectangular);
                wlan.DsssModAcc.Configuration.SetPulseShapingFilterParameter("", 0.5);
                wlan.DsssModAcc.Configuration.ConfigureEvmUnit("", RFmxWlanMXDsssModAccEvmUnit.Percentage);
                wlan.DsssModAcc.Configuration.ConfigureAveraging("", RFmxWlanMXDsssModAccAveragingEnabled.Disabled, this.averagingCount);
            }
            else
            {
                wlan.SelectMeasurements("", RFmxWlanMXMeasurementTypes.OfdmModAcc, true);
                // Manual mode makes the analyzer capture exactly AcquisitionLength seconds, for
                // example 500e-6 s in the startup settings.
                wlan.OfdmModAcc.Configuration.SetAcquisitionLengthMode("", RFmxWlanMXOfdmModAccAcquisitionLengthMode.Manual);
                wlan.OfdmModAcc.Configuration.SetAcquisitionLength("", AcquisitionLength);
                wlan.OfdmModAcc.Configuration.ConfigureMeasurementLength("", measurementOffset, maximumMeasurementLength);
                wlan.OfdmModAcc.Configuration.ConfigureFrequencyErrorEstimationMethod("", frequencyErrorEstimationMethod);
                wlan.OfdmModAcc.Configuration.ConfigureAmplitudeTrackingEnabled("", amplitudeTrackingEnabled);
                wlan.OfdmModAcc.Configuration.ConfigurePhaseTrackingEnabled("", phaseTrackingEnabled);
                wlan.OfdmModAcc.Configuration.ConfigureSymbolClockErrorCorrectionEnabled("", symbolClockErrorCorrectionEnabled);
                // evmOption is cast straight to the channel-estimation enum, so its integer must
                // match one of that enum's values.
                wlan.OfdmModAcc.Configuration.ConfigureChannelEstimationType("", (NationalInstruments.RFmx.WlanMX.RFmxWlanMXOfdmModAccChannelEstimationType)this.evmOption);
                wlan.OfdmModAcc.Configuration.ConfigureAveraging("", OfdmModAccAveragingEnabled, this.averagingCount);
            }

            try
            {
                // dummy call for commit
                ExcuteInit("Evm");
            }
            catch (Exception e)
            {
                errMsg = "ConfigureWlanEvm Initiate Error! >> " + e.Message;
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Starts the selected measurement, logs how long Initiate took, then logs whether the
        /// measurement reports itself done. Exceptions from the library reach the caller, which
        /// turns them into an error message.
        /// </summary>
        private int ExcuteInit(string funcName)
        {
            Stopwatch swatch = new Stopwatch();
            swatch.Start();
            BkLogger.Logger.Instance.WriteLog(0, funcName+" -Start Commit");
            int initRet = wlan.Initiate("", "");
            BkLogger.Logger.Instance.WriteLog(0, funcName + " -End Commit, result = "+initRet);
            swatch.Stop();
            TimeSpan ts = swatch.Elapsed;
            string elapsedTime = string.Format(funcName + " -Duration:{0}sec", ts.TotalSeconds);
            BkLogger.Logger.Instance.WriteLog(0, elapsedTime);

            bool bisDone = false;
            wlan.CheckMeasurementStatus("", out bisDone);
            BkLogger.Logger.Instance.WriteLog(0, string.Format(funcName + " -Status:{0}", bisDone));
            return initRet;
        }

        public bool ConfigureWlanPower(ref string errMsg)
        {
            // Shares the session, trigger, frequency and level steps with ConfigureWlanEvm, but
            // selects transmit power as the measurement.
            wlan = NationalInstruments.RFmx.InstrMX.RFmxWlanMXExtension.GetWlanSignalConfiguration(instrSession);
            if (mainWindow.config.RFPortSelectable == true)
            {
                wlan.SetSelectedPorts("", SelectedPort);
            }
            instrSession.ConfigureFrequencyReference("", frequencyReferenceSource, frequencyReferenceFrequency);
            wlan.ConfigureFrequency("", centerFrequency);


            BkLogger.Logger.Instance.WriteLog(0, "ConfigureWlanPower::externalAttenuation : " + externalAttenuation.ToString());
            wlan.ConfigureExternalAttenuation("", externalAttenuation);
            wlan.ConfigureIQPowerEdgeTrigger(
                "",
                "0",
                RFmxWlanMXIQPowerEdgeTriggerSlope.Rising,
                iqPowerEdgeLevel,
                triggerDelay,
                minimumQuietTimeMode,
                minimumQuietTime,
                RFmxWlanMXIQPowerEdgeTriggerLevelType.Relative,
                iqPowerEdgeEnabled);
            wlan.ConfigureStandard("", standard);
            wlan.ConfigureChannelBandwidth("", channelBandwidth);

            if (autoLevel)
            {
                wlan.AutoLevel("", measurementInterval);
            }
            else
            {
                wlan.ConfigureReferenceLevel("", referenceLevel);
            }

            wlan.SelectMeasurements("", RFmxWlanMXMeasurementTypes.Txp, true);
            wlan.Txp.Configuration.ConfigureMaximumMeasurementInterval("", maximumMeasurementInterval);
            wlan.Txp.Configuration.ConfigureAveraging("", TxpAveragingEnabled, this.averagingCount);

            // For 802.11b the selection is made again with power ramp added, over a 1 ms ramp
            // acquisition, so FetchPower can read rise and fall times.
            if (standard == RFmxWlanMXStandard.Ieee80211B)
            {
                wlan.SelectMeasurements("", RFmxWlanMXMeasurementTypes.Txp | RFmxWlanMXMeasurementTypes.PowerRamp, true);
                wlan.PowerRamp.Configuration.ConfigureAcquisitionLength("", 0.001);
                wlan.PowerRamp.Configuration.ConfigureAveraging("", RFmxWlanMXPowerRampAveragingEnabled.Disabled, this.averagingCount);
            }

            try
            {
                // dummy call for commit
                ExcuteInit("POWER");
            }
            catch (Exception e)
            {
                errMsg = "ConfigureWlanPower Initiate Error! >> " + e.Message;
                return false;
            }

            return true;
        }

        public bool ConfigureWlanSem(ref string errMsg)
        {
            // Same base setup as the other Configure methods, but the reference level is always
            // applied directly here and AutoLevel is never run.
            wlan = NationalInstruments.RFmx.InstrMX.RFmxWlanMXExtension.GetWlanSignalConfiguration(instrSession);
            if (mainWindow.config.RFPortSelectable == true)
            {
                wlan.SetSelectedPorts("", SelectedPort);
            }
            instrSession.ConfigureFrequencyReference("", frequencyReferenceSource, frequencyReferenceFrequency);
            wlan.ConfigureFrequency("", centerFrequency);

            BkLogger.Logger.Instance.WriteLog(0, "ConfigureWlanSem::externalAttenuation : " + externalAttenuation.ToString());
            wlan.ConfigureReferenceLevel("", referenceLevel);
            wlan.ConfigureExternalAttenuation("", externalAttenuation);
            wlan.ConfigureIQPowerEdgeTrigger(
                "",
                "0",
                RFmxWlanMXIQPowerEdgeTriggerSlope.Rising,
                iqPowerEdgeLevel,
                triggerDelay,
                minimumQuietTimeMode,
                minimumQuietTime,
                RFmxWlanMXIQPowerEdgeTriggerLevelType.Relative,
                iqPowerEdgeEnabled);
            wlan.ConfigureStandard("", standard);
            wlan.ConfigureChannelBandwidth("", channelBandwidth);

            wlan.SelectMeasurements("", RFmxWlanMXMeasurementTypes.Sem, true);
            // Averaging uses the RMS type, while the enable flag from InitializeVariables keeps it
            // disabled.
            wlan.Sem.Configuration.ConfigureAveraging("", SemAveragingEnabled, this.averagingCount, SemAveragingType);
            wlan.Sem.Configuration.ConfigureMaskType("", maskType);
            // Sweep time and span are both set to automatic. The fixed values 1 ms and 66 MHz are
            // passed along with that choice.
            wlan.Sem.Configuration.ConfigureSweepTime("", sweepTimeAuto, sweepTime);
            wlan.Sem.Configuration.ConfigureSpan("", spanAuto, span);

            try
            {
                // dummy call for commit
                ExcuteInit("SEM");
            }
            catch (Exception e)
            {
                errMsg = "ConfigureWlanSem Initiate Error! >> " + e.Message;
                return false;
            }

            return true;
        }


        /// <summary>
        /// Needs a wlan configured by ConfigureWlanSem. The fetches run in order. If one throws,
        /// the rest are skipped and false is returned with errorMsg set, while fields filled before
        /// the failure keep their values.
        /// </summary>
        public bool FetchSem(ref SA_RESULT result)
        {
            try
            {
                wlan.Sem.Results.FetchMeasurementStatus(
                "",
                timeout,
                out result.measurementStatus);
                wlan.Sem.Results.FetchCarrierMeasurement(
                    "",
                    timeout,
                    out result.absolutePower,
                    out result.relativePower);
                // The lower and upper offset fetches each fill five per-offset arrays in result
                // that correspond to one another.
                wlan.Sem.Results.FetchLowerOffsetMarginArray(
                    "",
                    timeout,
                    ref result.lowerOffsetMeasurementStatus,
                    ref result.lowerOffsetMargin,
                    ref result.lowerOffsetMarginFrequency,
                    ref result.lowerOffsetMarginAbsolutePower,
                    ref result.lowerOffsetMarginRelativePower);
                wlan.Sem.Results.FetchUpperOffsetMarginArray(
                    "",
                    timeout,
                    ref result.upperOffsetMeasurementStatus,
                    ref result.upperOffsetMargin,
                    ref result.upperOffsetMarginFrequency,
                    ref result.upperOffsetMarginAbsolutePower,
                    ref result.upperOffsetMarginRelativePower);
                wlan.Sem.Results.FetchSpectrum(
                    "",
                    timeout,
                    ref spectrum,
                    ref compositeMask);
            }
            catch(Exception e)
            {
                result.errorMsg = "FetchSem Error! : " + e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The branch follows the standard that was stored when the measurement was configured, so
        /// it must match the measurement ConfigureWlanEvm selected. Any exception ends the fetch
        /// and puts the exception type and message into errorMsg.
        /// </summary>
        public bool FetchEvm(int client_idx, ref SA_RESULT result)
        {
            double percentageOfErrors = 0;
            double can_EvmBandPower = 0;
            double signal_EvmBandPower = 0;

            try
            {
                // The DSSS path fills EVM, frequency and clock error, IQ impairments, the per-chip
                // EVM trace and the constellation. The modulation format read from the PPDU
                // information is stored as the integer mcsIndex.
                if (standard == RFmxWlanMXStandard.Ieee80211B)
                {
                    // DSSS
                    // 11b EVM
                    RFmxWlanMXDsssModAccDataModulationFormat dataModulationFormat = RFmxWlanMXDsssModAccDataModulationFormat.Cck11Mbps;
                    int psduLength = 0;
                    RFmxWlanMXDsssModAccPreambleType preambleType = 0;
                    int humeasurementInterval = 0;
                    RFmxWlanMXDsssModAccPayloadHeaderCrcStatus payloadHeaderCrcStatus = 0;
                    RFmxWlanMXDsssModAccPsduCrcStaus psduCrcStatus = 0;

                    wlan.DsssModAcc.Results.FetchEvm(
                        "",
                        timeout,
                        out can_EvmBandPower,
                        out signal_EvmBandPower,
                        out result.compositeRmsEvmMean,
                        out percentageOfErrors,
                        out result.frequencyErrorMean,
                        out result.symbolClockErrorMean,
                        out measurementOffset);
                    wlan.DsssModAcc.Results.FetchPpduInformation(
                        "",
                        timeout,
                        out dataModulationFormat,
                        out psduLength,
                        out preambleType,
                        out humeasurementInterval,
                        out payloadHeaderCrcStatus,
                        out psduCrcStatus);
                    wlan.DsssModAcc.Results.FetchIQImpairments(
                        "",
                        timeout,
                        out result.relativeIQOriginOffsetMean,
                        out result.iqGainImbalanceMean,
                        out result.iqQuadratureErrorMean);
                    wlan.DsssModAcc.Results.FetchEvmPerChipMeanTrace(
                        "",
                        timeout,
                        out chainRmsEvmPerSubcarrierMean);
                    wlan.DsssModAcc.Results.FetchConstellationTrace(
                        "",
                        timeout,
                        out dataConstellation);

                    double peakEvm80211_2007Mean;
                    wlan.DsssModAcc.Results.GetPeakEvm802_11_2007Mean(
                        "",
                        out peakEvm80211_2007Mean);

                    BkLogger.Logger.Instance.WriteLog(0, "peakEvm80211_2007Mean = " + peakEvm80211_2007Mean.ToString());

                    result.compositeRmsEvmMean = signal_EvmBandPower;
                    result.mcsIndex = (int)dataModulationFormat;

                    // override dual chain result to single chain result
                    result.compositeRmsEvmMean = can_EvmBandPower;
                }
                else
                {
                    // general
                    wlan.OfdmModAcc.Results.FetchCompositeRmsEvm(
                        "",
                        timeout,
                        out result.compositeRmsEvmMean,
                        out result.compositeDataRmsEvmMean,
                        out result.compositePilotRmsEvmMean);
                    wlan.OfdmModAcc.Results.GetRelativeIQOriginOffsetMean(
                        "",
                        out result.relativeIQOriginOffsetMean);
                    
                   
                    // The library returns the symbol count as uint, and it is narrowed to int for
                    // the result.
                    wlan.OfdmModAcc.Results.FetchNumberOfSymbolsUsed(
                        "",
                        timeout,
                        out uint symbolsUsed);
                        result.numberOfSymbolsUsed = (int)symbolsUsed;

                    // performance related
                    wlan.OfdmModAcc.Results.FetchFrequencyErrorMean(
                        "",
                        timeout,
                        out result.frequencyErrorMean);
                    wlan.OfdmModAcc.Results.FetchSymbolClockErrorMean(
                        "",
                        timeout,
                        out result.symbolClockErrorMean);
                    wlan.OfdmModAcc.Results.FetchIQImpairments(
                        "",
                        timeout,
                        out result.relativeIQOriginOffsetMean,
                        out result.iqGainImbalanceMean,
                        out result.iqQuadratureErrorMean,
                        out result.absoluteIQOriginOffsetMean,
                        out result.iqTimingSkewMean);

                    uint mcsIndex = 0;
                    // The MCS index comes back as uint and is stored in result as int.
                    wlan.OfdmModAcc.Results.FetchMcsIndex(
                        "",
                        timeout,
                        out mcsIndex);

                    result.mcsIndex = (int)mcsIndex;
                    result.spectralFlatnessMargin = 0;
                    result.spectralFlatnessMarginSubcarrierIndex = 0;
                    wlan.OfdmModAcc.Results.FetchSpectralFlatness(
                        "",
                        timeout,
                        out result.spectralFlatnessMargin,
                        out result.spectralFlatnessMarginSubcarrierIndex);
                }

            }
            catch(Exception e)
            {
                result.errorMsg = "FetchEvm Error! " + e.GetType() + ": " + e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// For 802.11b it first reads power-ramp rise and fall times. Those traces stay local and
        /// are dropped, and only the two times are logged. The transmit-power average and peak are
        /// then fetched for every standard.
        /// </summary>
        public bool FetchPower(ref SA_RESULT result)
        {
            try
            {
                if (standard == RFmxWlanMXStandard.Ieee80211B)
                {
                    AnalogWaveform<float> highPowerPreambleMeanTrace = null;
                    AnalogWaveform<float> lowPowerPreambleMeanTrace = null;
                    AnalogWaveform<float> lowPowerHeaderMeanTrace = null;
                    AnalogWaveform<float> highPowerHeaderMeanTrace = null;
                    AnalogWaveform<float> powerHighPowerPreambleMeanTrace = null;
                    AnalogWaveform<float> powerLowPowerPreambleMeanTrace = null;
                    AnalogWaveform<float> powerLowPowerHeaderMeanTrace = null;
                    AnalogWaveform<float> powerHighPowerHeaderMeanTrace = null;

                    wlan.PowerRamp.Results.FetchMeasurement(
                            "",
                            timeout,
                            out result.RampRiseTimeMean,
                            out result.RampFallTimeMean);
                    wlan.PowerRamp.Results.FetchRiseTrace(
                        "",
                        timeout,
                        out highPowerPreambleMeanTrace,
                        out lowPowerPreambleMeanTrace,
                        out lowPowerHeaderMeanTrace,
                        out highPowerHeaderMeanTrace);
                    wlan.PowerRamp.Results.FetchFallTrace(
                        "",
                        timeout,
                        out powerHighPowerPreambleMeanTrace,
                        out powerLowPowerPreambleMeanTrace,
                        out powerLowPowerHeaderMeanTrace,
                        out powerHighPowerHeaderMeanTrace);

                    BkLogger.Logger.Instance.WriteLog(0, "riseTimeMean = " + result.RampRiseTimeMean.ToString());
                    BkLogger.Logger.Instance.WriteLog(0, "fallTimeMean = " + result.RampFallTimeMean.ToString());
                }

                // If the Averaging option is disabled, the RFmxWlanMX_FetchTxpMeasurement() function returns the waveform
                // and measurements from the last acquisition
                wlan.Txp.Results.FetchMeasurement(
                    "",
                    timeout,
                    out result.averagePowerMean,
                    out result.peakPowerMaximum);

            }
            catch (Exception e)
            {
                result.errorMsg = "RetrieveResultsPower Error! : " + e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Disposes the signal configuration before the session it came from, then closes and
        /// disposes the session. Each field is checked for null and then set to null, so a second
        /// call does nothing.
        /// </summary>
        public void CloseWlanSASession()
        {
            if (wlan != null)
            {
                wlan.Dispose();
                wlan = null;
            }
            if (instrSession != null)
            {
                instrSession.Close();
                instrSession.Dispose();
                instrSession = null;
            }
        }          
        /// <summary>
        /// Writes the warning message from an RFSG warning event to the log.
        /// </summary>
        private void DriverOperation_Warning(object sender, NationalInstruments.ModularInstruments.NIRfsg.RfsgWarningEventArgs e)
        {
            BkLogger.Logger.Instance.WriteLog(0, e.Message);
        }

        /// <summary>
        /// Each console helper prints the message with a millisecond timestamp in its own color,
        /// then sets the foreground color back to white.
        /// </summary>
        private void ConsoleError(string log)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            string msg = DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss:fff] ") + log;
            Console.WriteLine(msg);
            Console.ForegroundColor = ConsoleColor.White;
        }
        private void ConsoleWarn(string log)
        {
            Console.ForegroundColor = ConsoleColor.Blue;
            string msg = DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss:fff] ") + log;
            Console.WriteLine(msg);
            Console.ForegroundColor = ConsoleColor.White;
        }
        private void ConsoleInfo(string log)
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            string msg = DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss:fff] ") + log;
            Console.WriteLine(msg);
            Console.ForegroundColor = ConsoleColor.White;
        }
        private void ConsoleDebug(string log)
        {
            Console.ForegroundColor = ConsoleColor.Gray;
            string msg = DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss:fff] ") + log;
            Console.WriteLine(msg);
            Console.ForegroundColor = ConsoleColor.White;
        }
    }
}
