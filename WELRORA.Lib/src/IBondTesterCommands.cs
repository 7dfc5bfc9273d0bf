/*
 * Declares what a COM client can call to run the tester remotely: change operating mode, move and
 * read axes, read the tester state and its error list, load a method file, choose a sensor, start
 * a test and collect its results. Axes can be addressed three ways: by a plain number, by a linear
 * or rotational enum, or all five at once.
 */
using System.Runtime.InteropServices;

namespace WELRORA.Lib
{
    /// <summary>
    /// The remote control interface of the tester, for COM clients. Linear positions in m,
    /// rotational ones in radians; axes 0..4 are X, Y, Z, P, T.
    /// </summary>
    [ComVisible(true)]
    public interface IBondTesterCommands
    {
        void Initialize();
        void HomeAllAxes();
        void ManualControl();
        void ExternalControl();
        void Reset();
        void Abort();

        /// <summary>
        /// The int form takes an axis number. The enum forms split linear and rotational axes by
        /// type, so each has its own getter and setter.
        /// </summary>
        void SetPosition(int axis, double position);
        void SetLinearPosition(EnLinearAxis axis, double position);
        void SetRotationalPosition(EnRotationalAxis axis, double position);
        void SetAllPositions(double xPos, double yPos, double zPos, double pPos, double tPos);
        double GetPosition(int axis);
        double GetLinearPosition(EnLinearAxis axis);
        double GetRotationalPosition(EnRotationalAxis axis);
        void GetAllPositions(out double x, out double y, out double z, out double p, out double t);

        TesterStateFlags GetTesterState();
        string GetTextualState();

        /// <summary>
        /// Peak force, end force and the results file name come back through out parameters next to
        /// the bool result.
        /// </summary>
        bool RetrieveMeasurementResults(out double peakForce, out double endForce, out string fileName);
        int GetNumberOfErrors();
        /// <summary>
        /// Errors are read one at a time by index, using the count from GetNumberOfErrors.
        /// </summary>
        ErrorMsg GetError(int index);

        void SendMethod(string fileName);
        /// <summary>
        /// Both ways of selecting a sensor come in two forms, with and without changeSensorHeight.
        /// </summary>
        void SelectSensorByMethod(double changeSensorHeight);
        void SelectSensorByMethod();
        void SelectSensorByIndex(double changeSensorHeight, int index);
        void SelectSensorByIndex(int index);
        void StartTesting();
        void SetLight(double lightPercentage);
        int GetIndexCurrentSensor();
        int GetNumberOfSensors();

        bool GetWorkAreaLinearAxis(EnLinearAxis axis, out double positionMin, out double positionMax);
        bool GetWorkAreaRotationalAxis(EnRotationalAxis axis, out double positionMin, out double positionMax);
        int GetMaxNumberOfAxes();
        /// <summary>
        /// Unlike the work-area getters, this takes the numbered axis form and also reports the
        /// axis' unit.
        /// </summary>
        bool GetAxisInformation(int axis, out double positionMin, out double positionMax, out unit unit);

        long GetInterfaceVersionTimeStamp();
        void SetLogFile(string logFile);
        void FlushLogFile();
        void SetResultsDirectory(string directory);
    }
}
