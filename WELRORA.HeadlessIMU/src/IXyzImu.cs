/*
 * Declares the operations a measuring instrument driver offers: communication setup and homing,
 * calibration values and controller gains, switching motors, clutch and brake, positioning,
 * sampling and reading back data, raw pass-through and shutdown. Most results come back through
 * out parameters rather than return values, and error text can also be delivered through the
 * NewErrorMsg event. Several operations come as pairs, such as a move that reports an expected
 * duration beside one that waits and returns a bool, or a reading with and without raw counts.
 */
using System;
using WELRORA.ImuConstants;
using WELRORA.Lib;
using WELRORA.UtilsManaged;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Serialization;
using CheckBox = System.Windows.Controls.CheckBox;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;

namespace WELRORA.HeadlessIMU
{
    public interface IXyzImu
    {
        /// <summary>
        /// Error messages are raised as events carrying NewErrorMsgEventArgs, separate from the
        /// return values of the methods below.
        /// </summary>
        event EventHandler<NewErrorMsgEventArgs> NewErrorMsg;

        void InitCommunication(string serialNumber);
        void UpdateFirmware();
        void Reset();
        bool MustBeHomed();
        /// <summary>
        /// The reference angle is passed as a double; MustBeHomed above reports through a bool
        /// whether this call is needed.
        /// </summary>
        void Home(double refAngle);
        void BurnClutch(double time);

        void SpringForceOffsetAutoTune();
        void SpringForceOffsetClear();
        void SpringForceOffsetUp();
        void SpringForceOffsetDown();

        void SetSpringForceLimit(double springForceLimit);

        /// <summary>
        /// The nullable result allows three outcomes: true, false, or null when no answer is given.
        /// </summary>
        bool? UpdateToolMounted(int index);

        /// <summary>
        /// Writes n bytes of imuBlob starting at the given address for the given index, reports the
        /// byte count actually stored through stored, and returns a bool result.
        /// </summary>
        bool BlobStore(int index, ushort address, byte[] imuBlob, int n, out int stored);
        /// <summary>
        /// nMax caps how many bytes may be written into imuBlob; the count actually read comes back
        /// through retrieved.
        /// </summary>
        bool BlobRetrieve(int index, ushort address, byte[] imuBlob, int nMax, out int retrieved);

        void GetVersionInfo(out string versionFirmware, out string versionFpga, out string serialNumber);

        void SetCalibrationValueSpringForce(double springForceCalibrationValue);
        /// <summary>
        /// Coefficients are passed in descending order of their suffixes, 3 down to 0.
        /// </summary>
        void SetCalibrationValuesImpactForce(double forceCalibrationValue3, double forceCalibrationValue2,
                                             double forceCalibrationValue1, double forceCalibrationValue0);
        void SetCalibrationValuePositionEncoder(double positionEncoderCalibrationValue);
        void SetCalibrationValuePositionEncoderAngular(double positionEncoderCalibrationValueAngular);

        void SetDistanceUnitToMicronMultiplicationFactor(double distanceUnit2microns);

        void SetPendlePIDGains(double pGain, double iGain, double dGain);
        void SetSpringPIDGains(double pGain, double iGain, double dGain);

        void SetAdjustmentLimitsPositionEncoder(short low, short high);
        void NullPositionCoarse();
        void EnableBrake(bool on);

        void SetPendleMotor(bool on);
        void SetSpringMotor(bool on);
        void SetPendleClutch(bool on);

        /// <summary>
        /// The requested rate goes in as one value, but the realized rates come back separately for
        /// position and for force sampling.
        /// </summary>
        void SetSampleFrequency(double sampleFrequency, out double realizedSampleFrequencyPosition, out double realizedSampleFrequencyForce);
        void ClearHomeLatch();

        void ApplySpringForce(double springForce);
        /// <summary>
        /// Takes a timeout and reports through the bool whether the wait ended with the force
        /// applied.
        /// </summary>
        bool WaitSpringForceApplied(double timeOut);
        
        /// <summary>
        /// Returns at once with the expected duration through the out parameter; the AndWait
        /// variant below returns a bool instead.
        /// </summary>
        void MovePendleToPositionAngular(double newPosAngular, out double expectedDuration);
        bool MovePendleToPositionAngularAndWait(double newPosAngular);

        void MovePendleToPositionLinear(double newPosLinear, out double expectedDuration);
        bool MovePendleToPositionLinearAndWait(double newPosLinear);

        void GetCurrentSample(out double positionAngular, out double positionLinear);
        /// <summary>
        /// Extends the two-value overload with a nullable force value and the raw sin and cos
        /// values as ints.
        /// </summary>
        void GetCurrentSample(out double positionAngular, out double positionLinear, out double? forceValue, out int sinValue, out int cosValue);
        /// <summary>
        /// This overload also returns the raw ADC counts behind the force value; the one below
        /// returns only the force.
        /// </summary>
        double ReadCurrentSpringForce(out int ADCounts);
        double ReadCurrentSpringForce();
        /// <summary>
        /// All eight state flags are returned in one call through out parameters.
        /// </summary>
        void GetState(out bool pendleMotorEnabled, out bool springMotorEnabled, out bool clutchEnabled, out bool positioningPendle,
            out bool positioningSpring, out bool measuring, out bool homeLatch, out bool firstTimePowerOn);

        byte[] GetDebugOutput(DebugOutType type);

        void StartMeasuringVelocity(double triggerPositionLinear);
        void StartMeasuringImpact(bool enableBrake, double triggerPositionLinear, double brakePositionLinear);
        void StartMeasuringFatigue(bool enableBrake, double brakePositionAngular);

        /// <summary>
        /// Takes the start position, spring force, target angle, pendulum PID values, sampling
        /// rate, trigger position and hold time, and returns the realized sampling rates, spring
        /// force and angle.
        /// </summary>
        void StartMeasuringWhileMoving(double pendleLinearPositionStart, double springForce, double pendleAngularPositionMovingTo,
                                       PidParameters pendlePidValues, double samplingFrequency, double triggerPositionLinear, double holdTime,
                                       out double samplingFrequencyPositionRealized, out double samplingFrequencyForceRealized,
                                       out double springForceRealized, out double angleRealized);
        
        /// <summary>
        /// Recorded samples are read by first asking for the count and then fetching each entry by
        /// uint index; position reads return a bool, force reads return nothing.
        /// </summary>
        int GetNumberOfPositionSamples();
        bool GetPositionSample(uint index, out double position);

        int GetNumberOfForceSamples();
        void GetForceSample(uint index, out double forceValue);
        void SetStateInBetween2Measurements();

        void PowerDown();
        void Abort();
        void Close();

        /// <summary>
        /// Sends a raw command byte array and returns the raw response bytes.
        /// </summary>
        byte[] PassThru(byte[] cmd);

        /// <summary>
        /// Like GetPositionSample but also returns the angle and sin and cos as short, whereas
        /// GetCurrentSample gives sin and cos as int.
        /// </summary>
        bool GetPositionSampleExtended(uint index, out double position, out double angle, out short sin, out short cos);

        void SetPendleBrakePositionAngular(double positionAngle);
    }
}
