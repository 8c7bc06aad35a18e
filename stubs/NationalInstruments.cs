// Stand-in for the NI common types of the NI driver (NationalInstruments.Common): a device library, not rebuilt.
// The server only declares and passes these types, so they carry no data.
namespace NationalInstruments
{
    public struct ComplexSingle
    {
    }

    public class AnalogWaveform<T>
    {
    }

    public class Spectrum<T>
    {
    }
}
