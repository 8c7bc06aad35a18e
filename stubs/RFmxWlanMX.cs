// Stand-in for the NI RFmx WLAN driver (a device), written from how BkWlanAnalyzer calls it.
// Configuration calls record their values; Initiate completes the selected measurements at once; results
// model a clean device signal that reaches the analyzer's port at the configured reference level. Power
// results are referred to the device side (reference level plus external attenuation); EVM and the error
// figures are the fixed values of an ideal signal. Nothing is measured.
using System;
using System.Collections.Generic;

namespace NationalInstruments.RFmx.WlanMX
{
    public enum RFmxWlanMXStandard
    {
        Standard80211agOfdm = 0,
        Standard80211b = 1,
        Standard80211nMixed = 3,
        Standard80211acMixed = 6,
        Standard80211axMixed = 7,
        Ieee80211B = Standard80211b,
        Ieee80211acVht = 6
    }

    [Flags]
    public enum RFmxWlanMXMeasurementTypes { OfdmModAcc = 1, DsssModAcc = 2, Txp = 4, PowerRamp = 8, Sem = 16 }

    public enum RFmxWlanMXTriggerMinimumQuietTimeMode { Manual, Auto }
    public enum RFmxWlanMXIQPowerEdgeTriggerSlope { Rising, Falling }
    public enum RFmxWlanMXIQPowerEdgeTriggerLevelType { Absolute, Relative }
    public enum RFmxWlanMXOfdmModAccFrequencyErrorEstimationMethod { PreambleAndPilots }
    public enum RFmxWlanMXOfdmModAccPhaseTrackingEnabled { Disabled, Enabled }
    public enum RFmxWlanMXOfdmModAccAmplitudeTrackingEnabled { Disabled, Enabled }
    public enum RFmxWlanMXOfdmModAccSymbolClockErrorCorrectionEnabled { Disabled, Enabled }
    public enum RFmxWlanMXOfdmModAccAveragingEnabled { Disabled, Enabled }
    public enum RFmxWlanMXOfdmModAccAcquisitionLengthMode { Auto, Manual }
    // the code casts its EVM option to this: 0 - preamble, 1 - pilot
    public enum RFmxWlanMXOfdmModAccChannelEstimationType { Preamble, PreambleAndPilots }
    public enum RFmxWlanMXTxpAveragingEnabled { Disabled, Enabled }
    public enum RFmxWlanMXPowerRampAveragingEnabled { Disabled, Enabled }
    public enum RFmxWlanMXSemAveragingEnabled { Disabled, Enabled }
    public enum RFmxWlanMXSemAveragingType { Rms }
    public enum RFmxWlanMXSemSpanAuto { False, True }
    public enum RFmxWlanMXSemSweepTimeAuto { False, True }
    public enum RFmxWlanMXSemMaskType { Standard }
    public enum RFmxWlanMXSemMeasurementStatus { Fail, Pass }
    public enum RFmxWlanMXSemLowerOffsetMeasurementStatus { Fail, Pass }
    public enum RFmxWlanMXSemUpperOffsetMeasurementStatus { Fail, Pass }
    public enum RFmxWlanMXDsssModAccPulseShapingFilterType { Rectangular }
    public enum RFmxWlanMXDsssModAccEvmUnit { Percentage, dB }
    public enum RFmxWlanMXDsssModAccAveragingEnabled { Disabled, Enabled }
    // the 802.11b data rates; the code reports the format as its MCS
    public enum RFmxWlanMXDsssModAccDataModulationFormat { Dsss1Mbps, Dsss2Mbps, Cck5_5Mbps, Cck11Mbps }
    public enum RFmxWlanMXDsssModAccPreambleType { Long, Short }
    public enum RFmxWlanMXDsssModAccPayloadHeaderCrcStatus { Fail, Pass }
    public enum RFmxWlanMXDsssModAccPsduCrcStaus { Fail, Pass }
    public enum RFmxWlanMXOfdmPpduType { NonHT }
    public enum RFmxWlanMXOfdmGuardIntervalType { OneBy4 }
    public enum RFmxWlanMXOfdmModAccLSigParityCheckStatus { NotApplicable }
    public enum RFmxWlanMXOfdmModAccSigCrcStatus { NotApplicable }
    public enum RFmxWlanMXOfdmModAccSigBCrcStatus { NotApplicable }

    public class RFmxWlanMX : IDisposable
    {
        // an ideal signal
        internal const double EvmDb = -45, EvmPercent = 0.5, IQOriginOffset = -60, FlatnessMargin = 2, RampTime = 2e-7;

        readonly Dictionary<string, object> settings = new Dictionary<string, object>();
        RFmxWlanMXMeasurementTypes selected, initiated;

        internal RFmxWlanMX()
        {
            DsssModAcc = new RFmxWlanMXMeasurement<RFmxWlanMXDsssModAccConfiguration, RFmxWlanMXDsssModAccResults>(this);
            OfdmModAcc = new RFmxWlanMXMeasurement<RFmxWlanMXOfdmModAccConfiguration, RFmxWlanMXOfdmModAccResults>(this);
            Txp = new RFmxWlanMXMeasurement<RFmxWlanMXTxpConfiguration, RFmxWlanMXTxpResults>(this);
            PowerRamp = new RFmxWlanMXMeasurement<RFmxWlanMXPowerRampConfiguration, RFmxWlanMXPowerRampResults>(this);
            Sem = new RFmxWlanMXMeasurement<RFmxWlanMXSemConfiguration, RFmxWlanMXSemResults>(this);
        }

        public RFmxWlanMXMeasurement<RFmxWlanMXDsssModAccConfiguration, RFmxWlanMXDsssModAccResults> DsssModAcc { get; }
        public RFmxWlanMXMeasurement<RFmxWlanMXOfdmModAccConfiguration, RFmxWlanMXOfdmModAccResults> OfdmModAcc { get; }
        public RFmxWlanMXMeasurement<RFmxWlanMXTxpConfiguration, RFmxWlanMXTxpResults> Txp { get; }
        public RFmxWlanMXMeasurement<RFmxWlanMXPowerRampConfiguration, RFmxWlanMXPowerRampResults> PowerRamp { get; }
        public RFmxWlanMXMeasurement<RFmxWlanMXSemConfiguration, RFmxWlanMXSemResults> Sem { get; }

        /// <summary>
        /// Every selectorString argument in this stub is ignored, and each setting lives under one
        /// key per session. RFmx instead uses the selector string to address a particular signal,
        /// result or offset.
        /// </summary>
        internal void Set(string name, object value)
        {
            settings[name] = value;
        }

        internal T Get<T>(string name, T defaultValue)
        {
            object value;
            return settings.TryGetValue(name, out value) ? (T)value : defaultValue;
        }

        internal void CheckResult(RFmxWlanMXMeasurementTypes type)
        {
            if ((initiated & type) == 0)
            {
                throw new InvalidOperationException(type + " was not selected and initiated.");
            }
        }

        internal double Power
        {
            get { return Get("ReferenceLevel", 0.0) + Get("ExternalAttenuation", 0.0); }
        }

        internal RFmxWlanMXStandard Standard
        {
            get { return Get("Standard", RFmxWlanMXStandard.Standard80211agOfdm); }
        }

        public void SetSelectedPorts(string selectorString, string value) { Set("SelectedPorts", value); }
        public void ConfigureFrequency(string selectorString, double centerFrequency) { Set("Frequency", centerFrequency); }
        public void ConfigureReferenceLevel(string selectorString, double referenceLevel) { Set("ReferenceLevel", referenceLevel); }
        public void ConfigureExternalAttenuation(string selectorString, double externalAttenuation) { Set("ExternalAttenuation", externalAttenuation); }
        public void ConfigureStandard(string selectorString, RFmxWlanMXStandard standard) { Set("Standard", standard); }
        public void ConfigureChannelBandwidth(string selectorString, double channelBandwidth) { Set("ChannelBandwidth", channelBandwidth); }

        public void ConfigureIQPowerEdgeTrigger(string selectorString, string source, RFmxWlanMXIQPowerEdgeTriggerSlope slope, double level,
            double delay, RFmxWlanMXTriggerMinimumQuietTimeMode minimumQuietTimeMode, double minimumQuietTime,
            RFmxWlanMXIQPowerEdgeTriggerLevelType levelType, bool enableTrigger)
        {
            Set("IQPowerEdgeTrigger", new object[] { source, slope, level, delay, minimumQuietTimeMode, minimumQuietTime, levelType, enableTrigger });
        }

        // the modelled signal already arrives at the reference level, so auto-levelling leaves it as it is
        public void AutoLevel(string selectorString, double measurementInterval) { Set("AutoLevelInterval", measurementInterval); }

        public void SelectMeasurements(string selectorString, RFmxWlanMXMeasurementTypes measurements, bool enableAllTraces)
        {
            selected = measurements;
            initiated = 0;
        }

        /// <summary>
        /// This stub only marks the selected measurements as complete and returns 0. RFmx starts an
        /// acquisition on the hardware, and the measurement runs asynchronously.
        /// </summary>
        public int Initiate(string selectorString, string resultName)
        {
            initiated = selected;
            return 0;
        }

        /// <summary>
        /// isDone is always true here, whereas RFmx reports false while the measurement is still
        /// running.
        /// </summary>
        public void CheckMeasurementStatus(string selectorString, out bool isDone)
        {
            isDone = true;
        }

        // the signal configuration holds nothing of the device; its session is closed on its own
        public void Dispose()
        {
        }
    }

    public abstract class RFmxWlanMXPart
    {
        internal RFmxWlanMX wlan;
    }

    public class RFmxWlanMXMeasurement<TConfiguration, TResults>
        where TConfiguration : RFmxWlanMXPart, new()
        where TResults : RFmxWlanMXPart, new()
    {
        internal RFmxWlanMXMeasurement(RFmxWlanMX wlan)
        {
            Configuration = new TConfiguration { wlan = wlan };
            Results = new TResults { wlan = wlan };
        }

        public TConfiguration Configuration { get; }
        public TResults Results { get; }
    }

    public class RFmxWlanMXDsssModAccConfiguration : RFmxWlanMXPart
    {
        /// <summary>
        /// measurementOffset is ignored; RFmx skips that many chips or symbols before measuring.
        /// </summary>
        public void ConfigureMeasurementLength(string selectorString, int measurementOffset, int maximumMeasurementLength) { wlan.Set("DsssModAcc.MaximumMeasurementLength", maximumMeasurementLength); }
        public void SetPulseShapingFilterType(string selectorString, RFmxWlanMXDsssModAccPulseShapingFilterType value) { wlan.Set("DsssModAcc.PulseShapingFilterType", value); }
        public void SetPulseShapingFilterParameter(string selectorString, double value) { wlan.Set("DsssModAcc.PulseShapingFilterParameter", value); }
        public void ConfigureEvmUnit(string selectorString, RFmxWlanMXDsssModAccEvmUnit evmUnit) { wlan.Set("DsssModAcc.EvmUnit", evmUnit); }
        /// <summary>
        /// averagingEnabled is ignored and only the count is stored. In RFmx the count applies only
        /// when averaging is enabled.
        /// </summary>
        public void ConfigureAveraging(string selectorString, RFmxWlanMXDsssModAccAveragingEnabled averagingEnabled, int averagingCount) { wlan.Set("DsssModAcc.Averaging", averagingCount); }
    }

    public class RFmxWlanMXDsssModAccResults : RFmxWlanMXPart
    {
        double Evm()
        {
            wlan.CheckResult(RFmxWlanMXMeasurementTypes.DsssModAcc);
            if (wlan.Get("DsssModAcc.EvmUnit", RFmxWlanMXDsssModAccEvmUnit.Percentage) == RFmxWlanMXDsssModAccEvmUnit.Percentage)
            {
                return RFmxWlanMX.EvmPercent;
            }
            return 20 * Math.Log10(RFmxWlanMX.EvmPercent / 100);
        }

        public void FetchEvm(string selectorString, double timeout, out double rmsEvmMean, out double peakEvmMaximum, out double peakEvm2007Maximum,
            out double peakEvm1999Maximum, out double frequencyErrorMean, out double chipClockErrorMean, out int numberOfChipsUsed)
        {
            rmsEvmMean = peakEvmMaximum = peakEvm2007Maximum = peakEvm1999Maximum = Evm();
            frequencyErrorMean = 0;
            chipClockErrorMean = 0;
            // The count is the configured maximum length, or 0 if it was never set, rather than
            // the number of chips counted in the burst as RFmx reports.
            numberOfChipsUsed = wlan.Get("DsssModAcc.MaximumMeasurementLength", 0);
        }

        public void FetchPpduInformation(string selectorString, double timeout, out RFmxWlanMXDsssModAccDataModulationFormat dataModulationFormat,
            out int payloadLength, out RFmxWlanMXDsssModAccPreambleType preambleType, out int measurementInterval,
            out RFmxWlanMXDsssModAccPayloadHeaderCrcStatus headerCrcStatus, out RFmxWlanMXDsssModAccPsduCrcStaus psduCrcStatus)
        {
            wlan.CheckResult(RFmxWlanMXMeasurementTypes.DsssModAcc);
            // The PPDU fields are fixed regardless of the signal: 11 Mbps CCK, long preamble,
            // payload length 0 and both CRCs passing. RFmx decodes these from the received burst.
            dataModulationFormat = RFmxWlanMXDsssModAccDataModulationFormat.Cck11Mbps;
            payloadLength = 0;
            preambleType = RFmxWlanMXDsssModAccPreambleType.Long;
            measurementInterval = wlan.Get("DsssModAcc.MaximumMeasurementLength", 0);
            headerCrcStatus = RFmxWlanMXDsssModAccPayloadHeaderCrcStatus.Pass;
            psduCrcStatus = RFmxWlanMXDsssModAccPsduCrcStaus.Pass;
        }

        public void FetchIQImpairments(string selectorString, double timeout, out double iqOriginOffsetMean, out double iqGainImbalanceMean, out double iqQuadratureErrorMean)
        {
            wlan.CheckResult(RFmxWlanMXMeasurementTypes.DsssModAcc);
            iqOriginOffsetMean = RFmxWlanMX.IQOriginOffset;
            iqGainImbalanceMean = 0;
            iqQuadratureErrorMean = 0;
        }

        public void FetchEvmPerChipMeanTrace(string selectorString, double timeout, out AnalogWaveform<float> evmPerChipMean)
        {
            wlan.CheckResult(RFmxWlanMXMeasurementTypes.DsssModAcc);
            // Traces in this stub are new empty objects, whereas RFmx fills them with the measured
            // data.
            evmPerChipMean = new AnalogWaveform<float>();
        }

        public void FetchConstellationTrace(string selectorString, double timeout, out ComplexSingle[] constellation)
        {
            wlan.CheckResult(RFmxWlanMXMeasurementTypes.DsssModAcc);
            constellation = new ComplexSingle[0];
        }

        public void GetPeakEvm802_11_2007Mean(string selectorString, out double value)
        {
            value = Evm();
        }
    }

    public class RFmxWlanMXOfdmModAccConfiguration : RFmxWlanMXPart
    {
        public void SetAcquisitionLengthMode(string selectorString, RFmxWlanMXOfdmModAccAcquisitionLengthMode value) { wlan.Set("OfdmModAcc.AcquisitionLengthMode", value); }
        public void SetAcquisitionLength(string selectorString, double value) { wlan.Set("OfdmModAcc.AcquisitionLength", value); }
        public void ConfigureMeasurementLength(string selectorString, int measurementOffset, int maximumMeasurementLength) { wlan.Set("OfdmModAcc.MaximumMeasurementLength", maximumMeasurementLength); }
        public void ConfigureFrequencyErrorEstimationMethod(string selectorString, RFmxWlanMXOfdmModAccFrequencyErrorEstimationMethod value) { wlan.Set("OfdmModAcc.FrequencyErrorEstimationMethod", value); }
        public void ConfigureAmplitudeTrackingEnabled(string selectorString, RFmxWlanMXOfdmModAccAmplitudeTrackingEnabled value) { wlan.Set("OfdmModAcc.AmplitudeTracking", value); }
        public void ConfigurePhaseTrackingEnabled(string selectorString, RFmxWlanMXOfdmModAccPhaseTrackingEnabled value) { wlan.Set("OfdmModAcc.PhaseTracking", value); }
        public void ConfigureSymbolClockErrorCorrectionEnabled(string selectorString, RFmxWlanMXOfdmModAccSymbolClockErrorCorrectionEnabled value) { wlan.Set("OfdmModAcc.SymbolClockErrorCorrection", value); }
        public void ConfigureChannelEstimationType(string selectorString, RFmxWlanMXOfdmModAccChannelEstimationType value) { wlan.Set("OfdmModAcc.ChannelEstimationType", value); }
        public void ConfigureAveraging(string selectorString, RFmxWlanMXOfdmModAccAveragingEnabled averagingEnabled, int averagingCount) { wlan.Set("OfdmModAcc.Averaging", averagingCount); }
    }

    public class RFmxWlanMXOfdmModAccResults : RFmxWlanMXPart
    {
        public void FetchCompositeRmsEvm(string selectorString, double timeout, out double compositeRmsEvmMean, out double compositeDataRmsEvmMean, out double compositePilotRmsEvmMean)
        {
            wlan.CheckResult(RFmxWlanMXMeasurementTypes.OfdmModAcc);
            compositeRmsEvmMean = compositeDataRmsEvmMean = compositePilotRmsEvmMean = RFmxWlanMX.EvmDb;
        }

        public void GetRelativeIQOriginOffsetMean(string selectorString, out double value)
        {
            wlan.CheckResult(RFmxWlanMXMeasurementTypes.OfdmModAcc);
            value = RFmxWlanMX.IQOriginOffset;
        }

        public void FetchNumberOfSymbolsUsed(string selectorString, double timeout, out uint numberOfSymbolsUsed)
        {
            wlan.CheckResult(RFmxWlanMXMeasurementTypes.OfdmModAcc);
            // The symbol count comes from the configured maximum length, or 0, rather than from
            // the burst as in RFmx.
            numberOfSymbolsUsed = (uint)wlan.Get("OfdmModAcc.MaximumMeasurementLength", 0);
        }

        public void FetchFrequencyErrorMean(string selectorString, double timeout, out double frequencyErrorMean)
        {
            wlan.CheckResult(RFmxWlanMXMeasurementTypes.OfdmModAcc);
            frequencyErrorMean = 0;
        }

        public void FetchSymbolClockErrorMean(string selectorString, double timeout, out double symbolClockErrorMean)
        {
            wlan.CheckResult(RFmxWlanMXMeasurementTypes.OfdmModAcc);
            symbolClockErrorMean = 0;
        }

        public void FetchIQImpairments(string selectorString, double timeout, out double relativeIQOriginOffsetMean, out double iqGainImbalanceMean,
            out double iqQuadratureErrorMean, out double absoluteIQOriginOffsetMean, out double iqTimingSkewMean)
        {
            wlan.CheckResult(RFmxWlanMXMeasurementTypes.OfdmModAcc);
            relativeIQOriginOffsetMean = RFmxWlanMX.IQOriginOffset;
            iqGainImbalanceMean = 0;
            iqQuadratureErrorMean = 0;
            absoluteIQOriginOffsetMean = wlan.Power + RFmxWlanMX.IQOriginOffset;
            iqTimingSkewMean = 0;
        }

        // the top MCS of each standard
        public void FetchMcsIndex(string selectorString, double timeout, out uint mcsIndex)
        {
            wlan.CheckResult(RFmxWlanMXMeasurementTypes.OfdmModAcc);
            switch (wlan.Standard)
            {
                case RFmxWlanMXStandard.Standard80211acMixed:
                    mcsIndex = 9;
                    break;
                case RFmxWlanMXStandard.Standard80211axMixed:
                    mcsIndex = 11;
                    break;
                default:
                    mcsIndex = 7;
                    break;
            }
        }

        public void FetchSpectralFlatness(string selectorString, double timeout, out double spectralFlatnessMargin, out int spectralFlatnessMarginSubcarrierIndex)
        {
            wlan.CheckResult(RFmxWlanMXMeasurementTypes.OfdmModAcc);
            spectralFlatnessMargin = RFmxWlanMX.FlatnessMargin;
            spectralFlatnessMarginSubcarrierIndex = 0;
        }
    }

    public class RFmxWlanMXTxpConfiguration : RFmxWlanMXPart
    {
        public void ConfigureMaximumMeasurementInterval(string selectorString, double maximumMeasurementInterval) { wlan.Set("Txp.MaximumMeasurementInterval", maximumMeasurementInterval); }
        public void ConfigureAveraging(string selectorString, RFmxWlanMXTxpAveragingEnabled averagingEnabled, int averagingCount) { wlan.Set("Txp.Averaging", averagingCount); }
    }

    public class RFmxWlanMXTxpResults : RFmxWlanMXPart
    {
        public void FetchPowerTrace(string selectorString, double timeout, ref AnalogWaveform<float> power)
        {
            wlan.CheckResult(RFmxWlanMXMeasurementTypes.Txp);
            power = new AnalogWaveform<float>();
        }

        public void FetchMeasurement(string selectorString, double timeout, out double averagePowerMean, out double peakPowerMaximum)
        {
            wlan.CheckResult(RFmxWlanMXMeasurementTypes.Txp);
            averagePowerMean = peakPowerMaximum = wlan.Power;
        }
    }

    public class RFmxWlanMXPowerRampConfiguration : RFmxWlanMXPart
    {
        public void ConfigureAcquisitionLength(string selectorString, double acquisitionLength) { wlan.Set("PowerRamp.AcquisitionLength", acquisitionLength); }
        public void ConfigureAveraging(string selectorString, RFmxWlanMXPowerRampAveragingEnabled averagingEnabled, int averagingCount) { wlan.Set("PowerRamp.Averaging", averagingCount); }
    }

    public class RFmxWlanMXPowerRampResults : RFmxWlanMXPart
    {
        public void FetchMeasurement(string selectorString, double timeout, out double riseTimeMean, out double fallTimeMean)
        {
            wlan.CheckResult(RFmxWlanMXMeasurementTypes.PowerRamp);
            // Rise and fall times are both fixed, while RFmx measures them from the power ramp.
            riseTimeMean = fallTimeMean = RFmxWlanMX.RampTime;
        }

        public void FetchRiseTrace(string selectorString, double timeout, out AnalogWaveform<float> rawWaveform, out AnalogWaveform<float> processedWaveform,
            out AnalogWaveform<float> threshold, out AnalogWaveform<float> powerReference)
        {
            wlan.CheckResult(RFmxWlanMXMeasurementTypes.PowerRamp);
            rawWaveform = processedWaveform = threshold = powerReference = new AnalogWaveform<float>();
        }

        public void FetchFallTrace(string selectorString, double timeout, out AnalogWaveform<float> rawWaveform, out AnalogWaveform<float> processedWaveform,
            out AnalogWaveform<float> threshold, out AnalogWaveform<float> powerReference)
        {
            FetchRiseTrace(selectorString, timeout, out rawWaveform, out processedWaveform, out threshold, out powerReference);
        }
    }

    public class RFmxWlanMXSemConfiguration : RFmxWlanMXPart
    {
        public void ConfigureAveraging(string selectorString, RFmxWlanMXSemAveragingEnabled averagingEnabled, int averagingCount, RFmxWlanMXSemAveragingType averagingType) { wlan.Set("Sem.Averaging", averagingCount); }
        public void ConfigureMaskType(string selectorString, RFmxWlanMXSemMaskType maskType) { wlan.Set("Sem.MaskType", maskType); }
        /// <summary>
        /// The auto flag is ignored here and the interval is stored as given. RFmx chooses the
        /// sweep time itself when auto is selected.
        /// </summary>
        public void ConfigureSweepTime(string selectorString, RFmxWlanMXSemSweepTimeAuto sweepTimeAuto, double sweepTimeInterval) { wlan.Set("Sem.SweepTime", sweepTimeInterval); }
        /// <summary>
        /// spanAuto is ignored in the same way, so the given span is stored even when auto is
        /// requested.
        /// </summary>
        public void ConfigureSpan(string selectorString, RFmxWlanMXSemSpanAuto spanAuto, double span) { wlan.Set("Sem.Span", span); }
    }

    public class RFmxWlanMXSemResults : RFmxWlanMXPart
    {
        public void FetchMeasurementStatus(string selectorString, double timeout, out RFmxWlanMXSemMeasurementStatus measurementStatus)
        {
            wlan.CheckResult(RFmxWlanMXMeasurementTypes.Sem);
            // The mask result is always Pass here, while RFmx compares the measured spectrum
            // against the mask.
            measurementStatus = RFmxWlanMXSemMeasurementStatus.Pass;
        }

        public void FetchCarrierMeasurement(string selectorString, double timeout, out double absolutePower, out double relativePower)
        {
            wlan.CheckResult(RFmxWlanMXMeasurementTypes.Sem);
            absolutePower = wlan.Power;
            relativePower = 0;
        }

        public void FetchLowerOffsetMarginArray(string selectorString, double timeout, ref RFmxWlanMXSemLowerOffsetMeasurementStatus[] measurementStatus,
            ref double[] margin, ref double[] marginFrequency, ref double[] marginAbsolutePower, ref double[] marginRelativePower)
        {
            Offsets(-1, RFmxWlanMXSemLowerOffsetMeasurementStatus.Pass, ref measurementStatus, ref margin, ref marginFrequency, ref marginAbsolutePower, ref marginRelativePower);
        }

        public void FetchUpperOffsetMarginArray(string selectorString, double timeout, ref RFmxWlanMXSemUpperOffsetMeasurementStatus[] measurementStatus,
            ref double[] margin, ref double[] marginFrequency, ref double[] marginAbsolutePower, ref double[] marginRelativePower)
        {
            Offsets(1, RFmxWlanMXSemUpperOffsetMeasurementStatus.Pass, ref measurementStatus, ref margin, ref marginFrequency, ref marginAbsolutePower, ref marginRelativePower);
        }

        // one margin per mask offset, 2 offsets for 802.11b and 4 for OFDM; the clean signal stays 20 dB under
        // the mask at the first offset and 10 dB further under at each next one
        void Offsets<TStatus>(int side, TStatus pass, ref TStatus[] measurementStatus, ref double[] margin, ref double[] marginFrequency,
            ref double[] marginAbsolutePower, ref double[] marginRelativePower)
        {
            wlan.CheckResult(RFmxWlanMXMeasurementTypes.Sem);
            int count = wlan.Standard == RFmxWlanMXStandard.Standard80211b ? 2 : 4;
            measurementStatus = new TStatus[count];
            margin = new double[count];
            marginFrequency = new double[count];
            marginAbsolutePower = new double[count];
            marginRelativePower = new double[count];
            for (int i = 0; i < count; i++)
            {
                measurementStatus[i] = pass;
                margin[i] = -20 - 10 * i;
                marginFrequency[i] = wlan.Get("Frequency", 0.0) + side * (i + 1) * wlan.Get("ChannelBandwidth", 0.0);
                marginRelativePower[i] = margin[i];
                marginAbsolutePower[i] = wlan.Power + margin[i];
            }
        }

        public void FetchSpectrum(string selectorString, double timeout, ref Spectrum<float> spectrum, ref Spectrum<float> compositeMask)
        {
            wlan.CheckResult(RFmxWlanMXMeasurementTypes.Sem);
            spectrum = new Spectrum<float>();
            compositeMask = new Spectrum<float>();
        }
    }
}
