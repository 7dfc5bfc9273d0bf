// Part of the stand-in for the impact measurement unit's USB controller (see ImuSimulator.cs).
using System;

namespace WELRORA.Stubs
{
    /// <summary>
    /// The signals of the unit's incremental encoder for a position given in pulses: the coarse
    /// pulse count and a sine/cosine pair that interpolates within a pulse. The host decodes
    /// position = coarse − (atan2(sin, −cos) + π) / 2π.
    /// </summary>
    internal static class EncoderSignals
    {
        /// <summary>Amplitude of the sine and cosine signals.</summary>
        private const double amplitude = 20000;

        public static void Encode(double pulses, out short coarse, out short sine, out short cosine)
        {
            // With the fraction f = ceil(p) − p: sin = −A·sin 2πf and cos = A·cos 2πf decode to f.
            double fraction = Math.Ceiling(pulses) - pulses;
            sine = (short)Math.Round(-amplitude * Math.Sin(2 * Math.PI * fraction));
            cosine = (short)Math.Round(amplitude * Math.Cos(2 * Math.PI * fraction));

            // The coarse count is chosen for the fraction the host decodes from the rounded
            // signals, so a fraction near 0 that decodes as 1 still gives the right position.
            double decodedFraction = (Math.Atan2(sine, -cosine) + Math.PI) / (2 * Math.PI);
            coarse = (short)Math.Round(pulses + decodedFraction);
        }
    }
}
