namespace WELRORA.UtilsManaged
{
    /// <summary>
    /// Conversion factors to SI units.
    /// </summary>
    public static class SiUnitsBase
    {
        /// <summary>
        /// One gram-force in newton (standard gravity 9.80665 m/s² times 1 g).
        /// </summary>
        public const double NewtonPerGramForce = 9.80665e-3;
    }
}
