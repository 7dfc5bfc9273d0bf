namespace WELRORA.Lib
{
    /// <summary>
    /// A unit that repeats impacts until the bond breaks.
    /// </summary>
    public interface IMUImpactFatigue
    {
        void InitializeForMeasurement();

        bool SingleImpactForFatigueMeasurementStart(double pendleAngularPositionBeforeStartMeasurement, double pendleAngularPositionApplyBrake, double springForceBeforeStartMeasurement);

        EnFatigueTestState SingleImpactForFatigueMeasurementFinished();

        void ApplyStandbyImpactFatigue(double pendleAngularPositionRest);
    }
}
