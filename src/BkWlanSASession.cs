/*
 * Holds the signal generator settings for one receive test; the handler fills it from a CONFIG
 * message and reads it when generation starts.
 */
using NationalInstruments.RFmx.InstrMX;
using NationalInstruments.RFmx.WlanMX;

namespace BkLiteServer
{
    // config structures
    public struct SG_CONFIG
    {
        public string type;
        public NationalInstruments.RFmx.WlanMX.RFmxWlanMXStandard standard;
        public double channelBandwidth;
        public double centerFrequency;
        public string RxFileName;
        /// <summary>
        /// Sum of the loss sent by the client and the calibration table loss for the center
        /// frequency.
        /// </summary>
        public double loss;
        public int EvmOption;
        public double power;
        public double referenceLevel;
        public double captureLength;
        /// <summary>
        /// A value of -1 means continuous generation, which keeps the generator semaphore held
        /// until CMDSTOP.
        /// </summary>
        public int packetCount;
        public bool UsePower;
        public bool UseEvm;
        public bool UseMask;
        public int averagingCount;
        /// <summary>
        /// Resets every field before a new CONFIG is parsed: EvmOption and averagingCount go back
        /// to 1 rather than 0, and standard is set to -1 cast to the enum type.
        /// </summary>
        public void Clear()
        {
            type = "";
            standard = (NationalInstruments.RFmx.WlanMX.RFmxWlanMXStandard)(-1);
            channelBandwidth = 0;
            centerFrequency = 0;
            RxFileName = "";
            loss = 0;
            EvmOption = 1;
            power = 0;
            referenceLevel = 0;
            captureLength = 0;
            packetCount = 0;
            UsePower = false;
            UseEvm = false;
            UseMask = false;
            averagingCount = 1;
        }
    };
}
