// Part of the stand-in for the impact measurement unit's USB controller (see ImuSimulator.cs).
namespace WELRORA.Stubs
{
    /// <summary>
    /// The four sample buffers of a measurement, each read with its own pointer.
    /// </summary>
    internal enum SampleStream
    {
        Coarse,
        Sine,
        Cosine,
        Force,
    }
}
