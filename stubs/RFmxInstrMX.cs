// Stand-in for the NI RFmx InstrMX driver (a device): an instrument session that is open until it is closed.
using System;
using NationalInstruments.RFmx.WlanMX;

namespace NationalInstruments.RFmx.InstrMX
{
    public class RFmxInstrMX : IDisposable
    {
        internal RFmxWlanMX wlan;
        bool closed;

        public RFmxInstrMX(string resourceName, string optionString)
        {
            if (string.IsNullOrEmpty(resourceName))
            {
                throw new ArgumentException("device not found: no resource name given");
            }
        }

        internal void CheckOpen()
        {
            if (closed)
            {
                throw new InvalidOperationException("the instrument session is closed.");
            }
        }

        public void ConfigureFrequencyReference(string selectorString, string source, double frequency)
        {
            // the stand-in has one clock; the call only needs an open session
            CheckOpen();
        }

        public void Close()
        {
            closed = true;
        }

        public void Dispose()
        {
            closed = true;
        }
    }

    public static class RFmxWlanMXExtension
    {
        // one WLAN signal configuration per session, as the code fetches it again for every measurement
        public static RFmxWlanMX GetWlanSignalConfiguration(this RFmxInstrMX session)
        {
            session.CheckOpen();
            if (session.wlan == null)
            {
                session.wlan = new RFmxWlanMX();
            }
            return session.wlan;
        }
    }
}
