namespace WELRORA.Lib
{
    /// <summary>
    /// State of a fatigue test after an impact. The unit reports SingleImpact* and
    /// CompleteTestFinished; the method waits while NotFinished and stops on SheerDetected. The
    /// test is complete when the bond has sheared, so those names are the same values.
    /// </summary>
    public enum EnFatigueTestState
    {
        NotFinished = 0,
        SingleImpactNotFinished = NotFinished,

        SingleImpactFinished = 1,

        /// <summary>
        /// The pendulum stopped closer than expected; the method checks once more for a shear.
        /// </summary>
        DistanceBelowLimit = 2,

        SheerDetected = 3,
        CompleteTestFinished = SheerDetected,

        Aborted = 4,
    }
}
