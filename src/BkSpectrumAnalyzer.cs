/*
 * Value types that carry a WLAN analyzer measurement request and its results, using RFmx WLAN enum
 * types. SA_CONFIG holds the standard, frequency, bandwidth, reference level, capture length and
 * loss. Its flags pick the power, EVM and mask measurements. SA_RESULT holds the EVM, power and
 * spectral emission mask outputs. Each struct has a reset method that puts its fields into a known
 * starting state before reuse.
 */
using System.Windows.Forms;
using mcl_SolidStateSwitch_NET45;
using NationalInstruments.RFmx.WlanMX;
using BkLogger;

namespace BkLiteServer
{
    public struct SA_CONFIG
    {
        public string type;
        public RFmxWlanMXStandard standard;
        public double channelBandwidth;
        public double centerFrequency;
        public double loss;
        public int EvmOption;
        public double referenceLevel;
        public double captureLength;
        /// <summary>
        /// Each flag independently turns on one measurement, so any combination, including none,
        /// can be requested.
        /// </summary>
        public bool UsePower, UseEvm, UseMask;
        public int averagingCount;

        /// <summary>
        /// Differs from a default SA_CONFIG in four ways. type becomes empty rather than null, and
        /// standard holds -1 cast to the enum rather than 0. EvmOption and averagingCount both
        /// start at 1 rather than 0.
        /// </summary>
        public void Clear()
        {
            this.type = "";
            this.standard = (RFmxWlanMXStandard)(-1);
            this.channelBandwidth = 0;
            this.centerFrequency = 0;
            this.loss = 0;
            this.EvmOption = 1;
            this.referenceLevel = 0;
            this.captureLength = 0;
            this.UsePower = false;
            this.UseEvm = false;
            this.UseMask = false;
            this.averagingCount = 1;
        }
    }

    /// <summary>
    /// Because this is a struct holding arrays, copying it copies the array references. Two copies
    /// share the same offset data until one of them is reset or reassigned.
    /// </summary>
    public struct SA_RESULT
    {
        public string errorMsg;

        #region EVM
        public double compositeRmsEvmMean;
        public double compositeDataRmsEvmMean;
        public double compositePilotRmsEvmMean;
        public int numberOfSymbolsUsed;
        public double frequencyErrorMean;
        public double symbolClockErrorMean;
        public double relativeIQOriginOffsetMean;
        public double iqGainImbalanceMean;
        public double iqQuadratureErrorMean;
        public double absoluteIQOriginOffsetMean;
        public double iqTimingSkewMean;
        public RFmxWlanMXOfdmPpduType ppduType;
        public int mcsIndex;
        public RFmxWlanMXOfdmGuardIntervalType guardIntervalType;
        public RFmxWlanMXOfdmModAccLSigParityCheckStatus lSigParityCheckStatus;
        public RFmxWlanMXOfdmModAccSigCrcStatus sigCrcStatus;
        public RFmxWlanMXOfdmModAccSigBCrcStatus sigBCrcStatus;
        public double spectralFlatnessMargin;
        public int spectralFlatnessMarginSubcarrierIndex;
        #endregion

        #region Power
        public double averagePowerMean;
        public double peakPowerMaximum;
        public double RampRiseTimeMean;
        public double RampFallTimeMean;
        #endregion

        #region ACLR/TX Mask
        public RFmxWlanMXSemMeasurementStatus measurementStatus;
        public double absolutePower;
        public double relativePower;
        public RFmxWlanMXSemUpperOffsetMeasurementStatus[] upperOffsetMeasurementStatus;
        public double[] upperOffsetMargin;
        public double[] upperOffsetMarginFrequency;
        public double[] upperOffsetMarginAbsolutePower;
        public double[] upperOffsetMarginRelativePower;
        public RFmxWlanMXSemLowerOffsetMeasurementStatus[] lowerOffsetMeasurementStatus;
        public double[] lowerOffsetMargin;
        public double[] lowerOffsetMarginFrequency;
        public double[] lowerOffsetMarginAbsolutePower;
        public double[] lowerOffsetMarginRelativePower;
        #endregion

        /// <summary>
        /// Numeric results are set to 9999, so a field no measurement wrote reads 9999 instead of
        /// 0. Enum fields are set to fixed named members, with the mask status starting at Fail.
        /// </summary>
        public void clear()
        {

            // An empty string rather than null, so callers can append to or print errorMsg without
            // a null check.
            this.errorMsg = "";

            #region EVM
            this.compositeRmsEvmMean = 9999;
            this.compositeDataRmsEvmMean = 9999;
            this.compositePilotRmsEvmMean = 9999;
            this.numberOfSymbolsUsed = 9999;
            this.frequencyErrorMean = 9999;
            this.symbolClockErrorMean = 9999;
            this.relativeIQOriginOffsetMean = 9999;
            this.iqGainImbalanceMean = 9999;
            this.iqQuadratureErrorMean = 9999;
            this.absoluteIQOriginOffsetMean = 9999;
            this.iqTimingSkewMean = 9999;
            this.ppduType = RFmxWlanMXOfdmPpduType.NonHT;
            this.mcsIndex = 9999;
            this.guardIntervalType = RFmxWlanMXOfdmGuardIntervalType.OneBy4;
            this.lSigParityCheckStatus = RFmxWlanMXOfdmModAccLSigParityCheckStatus.NotApplicable;
            this.sigCrcStatus = RFmxWlanMXOfdmModAccSigCrcStatus.NotApplicable;
            this.sigBCrcStatus = RFmxWlanMXOfdmModAccSigBCrcStatus.NotApplicable;
            this.spectralFlatnessMargin = 9999;
            this.spectralFlatnessMarginSubcarrierIndex = 9999;
            #endregion

            #region Power
            this.averagePowerMean = 9999;
            this.peakPowerMaximum = 9999;
            #endregion

            #region ACLR/TX Mask
            this.measurementStatus = RFmxWlanMXSemMeasurementStatus.Fail;
            this.absolutePower = 9999;
            this.relativePower = 9999;

            // The offset arrays start out null, and code that reads them must check for null when
            // no mask measurement has filled them.
            this.upperOffsetMeasurementStatus = null;
            this.upperOffsetMargin = null;
            this.upperOffsetMarginFrequency = null;
            this.upperOffsetMarginAbsolutePower = null;
            this.upperOffsetMarginRelativePower = null;

            this.lowerOffsetMeasurementStatus = null;
            this.lowerOffsetMargin = null;
            this.lowerOffsetMarginFrequency = null;
            this.lowerOffsetMarginAbsolutePower = null;
            this.lowerOffsetMarginRelativePower = null;
            #endregion
                        
        }
    }
}
