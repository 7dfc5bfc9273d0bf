namespace WELRORA.Lib
{
    /// <summary>
    /// A unit that records the pendulum's swing to measure its velocity.
    /// </summary>
    public interface IMUVelocity
    {
        bool VelocityMeasurementStart(double samplingFrequency, out double realizedSamplingFrequency, double pendleLinearPositionTriggerMeasurement);

        bool VelocityMeasurementFinished();

        int GetNumberOfPositionSamples();

        void GetPositionSample(int index, out double position, out double angle, out short sin, out short cos);

        /// <summary>
        /// The velocity (m/s) a free swing from the angle (°) reaches at the bottom.
        /// </summary>
        double GetTheoreticalVelocity(double angle);
    }
}
