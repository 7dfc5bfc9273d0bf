namespace WELRORA.Lib
{
    /// <summary>
    /// A unit that measures single impacts: position samples of the pendulum and force samples
    /// of its sensor.
    /// </summary>
    public interface IMUImpact
    {
        void InitializeForMeasurement();

        /// <summary>
        /// Starts an impact whose parameters the unit derives from the shear velocity (m/s) and
        /// width (m).
        /// </summary>
        bool ImpactMeasurementStart(double shearVelocity, double shearWidth,
            out double samplingFrequencyPositionRealized, out double samplingFrequencyForceRealized,
            out double springForceRealized, out double angleRealized);

        bool ImpactMeasurementStart(double samplingFrequency,
            double pendleAngularPositionBeforeStartMeasurement, double springForceBeforeStartMeasurement,
            double pendleLinearPositionTriggerMeasurement, double pendleLinearPositionApplyBrake,
            out double samplingFrequencyPositionRealized, out double samplingFrequencyForceRealized,
            out double springForceRealized, out double angleRealized);

        void StartMeasuringWhileMoving(double pendleLinearPositionStart, double springForce, double pendleAngularPositionMovingTo,
            PidParameters pendlePidValues, double samplingFrequency, double triggerPositionLinear, double holdTime,
            out double samplingFrequencyPositionRealized, out double samplingFrequencyForceRealized, out double springForceRealized, out double angleRealized);

        bool ImpactMeasurementFinished();

        void ApplyStandbyImpact(double pendleLinearPositionRest, bool releasePendleInBetween2Measurements);

        int GetNumberOfPositionSamples();

        void GetPositionSample(int index, out double position, out double angle, out short sin, out short cos);

        int GetNumberOfForceSamples();

        double GetForceSample(int index);
    }
}
