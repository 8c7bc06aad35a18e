// Stand-in for the NI RFSG driver (a device), written from how BkSignalGenerator calls it.
// It keeps the waveform and settings it is given and plays nothing: a generation is complete once
// samples x repeat count / IQ rate seconds have passed since Initiate, and never while the repeat
// count is infinite.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace NationalInstruments.ModularInstruments.NIRfsg
{
    public enum RfsgRFPowerLevelType { AveragePower, PeakPower }
    public enum RfsgWaveformGenerationMode { ContinuousWave, ArbitraryWaveform }
    public enum RfsgGenerationStatus { InProgress, Complete }

    public class RfsgWarningEventArgs : EventArgs
    {
        public RfsgWarningEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public class NIRfsg : IDisposable
    {
        readonly Stopwatch generating = new Stopwatch();

        /// <summary>
        /// Unlike the NI driver, which opens the named device, this stub opens nothing, ignores
        /// idQuery and resetDevice and fails only on a null or empty name.
        /// </summary>
        public NIRfsg(string resourceName, bool idQuery, bool resetDevice)
        {
            if (string.IsNullOrEmpty(resourceName))
            {
                throw new ArgumentException("device not found: no resource name given");
            }
        }

        public RfsgSignalPath SignalPath { get; } = new RfsgSignalPath();
        public RfsgDriverOperation DriverOperation { get; } = new RfsgDriverOperation();
        public RfsgArb Arb { get; } = new RfsgArb();
        public RfsgRF RF { get; } = new RfsgRF();

        public void Initiate()
        {
            if (Arb.written.Count == 0)
            {
                throw new InvalidOperationException("no waveform has been written.");
            }
            RF.OutputEnabled = true;
            generating.Restart();
        }

        public RfsgGenerationStatus CheckGenerationStatus()
        {
            if (!generating.IsRunning || !Arb.IsWaveformRepeatCountFinite)
            {
                return RfsgGenerationStatus.InProgress;
            }
            int samples = 0;
            foreach (int count in Arb.written.Values)
            {
                samples += count;
            }
            double seconds = (double)samples * Arb.WaveformRepeatCount / Arb.IQRate;
            return generating.Elapsed.TotalSeconds >= seconds ? RfsgGenerationStatus.Complete : RfsgGenerationStatus.InProgress;
        }

        public void Close()
        {
            generating.Reset();
            RF.OutputEnabled = false;
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class RfsgSignalPath
    {
        /// <summary>
        /// Both port names are fixed in this stub, where the NI driver reports the ports of the
        /// opened device.
        /// </summary>
        public string AvailablePorts { get; } = "if0";
        public string SelectedPorts { get; set; } = "if0";
    }

    public class RfsgDriverOperation
    {
        // the stand-in has no device conditions to warn of
#pragma warning disable 67
        public event EventHandler<RfsgWarningEventArgs> Warning;
#pragma warning restore 67
    }

    public class RfsgArbDataTransfer
    {
        public bool DirectDownloadEnabled { get; set; }
    }

    public class RfsgArb
    {
        readonly HashSet<string> allocated = new HashSet<string>();
        internal readonly Dictionary<string, int> written = new Dictionary<string, int>();

        public double IQRate { get; set; }
        public double PreFilterGain { get; set; }
        public RfsgArbDataTransfer DataTransfer { get; } = new RfsgArbDataTransfer();
        public RfsgWaveformGenerationMode GenerationMode { get; set; }
        public double SignalBandwidth { get; set; }
        public bool IsWaveformRepeatCountFinite { get; set; }
        public int WaveformRepeatCount { get; set; } = 1;
        public double[] IData { get; private set; }
        public double[] QData { get; private set; }

        /// <summary>
        /// sizeInSamples is ignored and only the name is recorded, whereas the NI driver reserves
        /// device memory for that many samples.
        /// </summary>
        public void AllocateWaveform(string waveformName, int sizeInSamples)
        {
            allocated.Add(waveformName);
        }

        public void WriteWaveform(string waveformName, double[] iData, double[] qData)
        {
            if (!allocated.Contains(waveformName))
            {
                throw new InvalidOperationException(waveformName + " was not allocated.");
            }
            if (iData.Length != qData.Length)
            {
                throw new ArgumentException("I and Q data differ in length.");
            }
            written[waveformName] = iData.Length;
            IData = iData;
            QData = qData;
        }

        public void ClearWaveform(string waveformName)
        {
            allocated.Remove(waveformName);
            written.Remove(waveformName);
        }
    }

    public class RfsgRF
    {
        public RfsgRFPowerLevelType PowerLevelType { get; set; }
        public double Frequency { get; private set; }
        public double PowerLevel { get; private set; }
        public bool OutputEnabled { get; set; }

        public void Configure(double frequency, double powerLevel)
        {
            Frequency = frequency;
            PowerLevel = powerLevel;
        }
    }
}
