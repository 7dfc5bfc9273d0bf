using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using WELRORA.ResultCodes;
using WELRORA.UtilsManaged;

namespace WELRORA.Lib
{
    /// <summary>
    /// A test method: its parameters, saved as an XML file named after its own type, and what it
    /// does in a test. Each kind of method derives from it and overrides what it needs.
    /// </summary>
    [Serializable]
    public class BaseMethod
    {
        private const string comment = "WELRORA Method";

        /// <summary>
        /// Set by <see cref="RequestGracefulStop"/>: finish the running measurement, then stop.
        /// </summary>
        protected bool gracefulStopRequested;

        /// <summary>
        /// Set by <see cref="RequestAbort"/>: stop as soon as possible and keep no results.
        /// </summary>
        protected bool methodAbortRequested;

        public BaseMethod()
        {
        }

        public BaseMethod(string name)
        {
            Name = name;
        }

        public string Name { get; set; }

        /// <summary>
        /// The file the method was read from or saved to.
        /// </summary>
        [XmlIgnore]
        public string PathName { get; set; }

        /// <summary>
        /// The kinds of measurement unit the method runs on; null or empty means any.
        /// </summary>
        public List<MeasurementUnitRequirements> PreferredMeasurementUnits { get; set; }

        /// <summary>
        /// Names of the parts of a sample (bond, substrate ...) the user can enter data for.
        /// </summary>
        public List<string> NamesUserTables { get; set; }

        public ResultCodeGroup ResultCodeGroup { get; set; }

        /// <summary>
        /// Tool protection limit in N while the method runs; 0 leaves the tester's own.
        /// </summary>
        public double defaultToolProtectionLimit { get; set; }

        /// <summary>
        /// Progress of a running method, raised on the thread that runs it.
        /// </summary>
        [field: NonSerialized]
        public event ProgressChangedEventHandler ProgressChanged;

        protected void ReportProgress(ProgressChangedEventArgs e)
        {
            ProgressChangedEventHandler handler = ProgressChanged;
            if (handler != null)
                handler(this, e);
        }

        protected void ReportProgress(string message)
        {
            ReportProgress(new ProgressChangedEventArgs(0, message));
        }

        public void RequestAbort()
        {
            methodAbortRequested = true;
        }

        public void RequestGracefulStop()
        {
            gracefulStopRequested = true;
        }

        /// <summary>
        /// Runs one measurement into m. The base clears earlier stop requests and records this
        /// method in the measurement; derived methods call it first, then measure.
        /// </summary>
        public virtual bool Exec(ISimpleTester simpleTester, IBaseMeasurementUnit measurementUnit, BaseMeasurement m)
        {
            methodAbortRequested = false;
            gracefulStopRequested = false;
            if (m != null)
                m.Method = this;
            return true;
        }

        /// <summary>
        /// Prepares tester and unit before a series of measurements: the base applies the
        /// method's tool protection limit.
        /// </summary>
        public virtual void InitializeForMeasurement(ISimpleTester tester, IBaseMeasurementUnit measurementUnit)
        {
            if (tester != null && defaultToolProtectionLimit > 0)
                tester.SetToolProtectionLimit(defaultToolProtectionLimit);
        }

        /// <summary>
        /// A new, empty measurement of the kind this method produces; null for none.
        /// </summary>
        public virtual BaseMeasurement GetMeasurement()
        {
            return null;
        }

        /// <summary>
        /// A new, empty sample for the measurements of this method; null for none.
        /// </summary>
        public virtual BaseSample GetSample()
        {
            return null;
        }

        /// <summary>
        /// Decides whether the measurement counts in the statistics; without fail limits every
        /// measurement does.
        /// </summary>
        public virtual void ValidateMeasurement(BaseMeasurement m)
        {
            if (m != null)
                m.UseInStatistics = true;
        }

        /// <summary>
        /// Brings a method read from an older file up to date; called after reading.
        /// </summary>
        public virtual void Update()
        {
        }

        /// <summary>
        /// Writes the method to the file and remembers it as PathName.
        /// </summary>
        public void Save(string path)
        {
            Utils.XmlWrite(path, this, null, comment);
            PathName = path;
        }

        /// <summary>
        /// The editor of the method's settings; the base edits name, result code group and tool
        /// protection limit.
        /// </summary>
        public virtual UserControl GetUserControlMethod(Window ownerWindow, MachineParameters machineParameters)
        {
            var uc = new UserControlBaseMethod { DataContext = this };
            if (machineParameters != null)
                uc.ResultCodeGroups = machineParameters.ResultCodeGroups;
            return uc;
        }

        /// <summary>
        /// A window with the method's editor; OK saves the method to its file, or to a new file
        /// named after it in the directory.
        /// </summary>
        public Window GetWindowMethod(Window ownerWindow, string directory, MachineParameters machineParameters)
        {
            UserControl uc = GetUserControlMethod(ownerWindow, machineParameters);
            return WindowFactory.Create(ownerWindow, "Method '" + Name + "'", uc, () =>
            {
                string path = PathName ?? Path.Combine(directory, Utils.mkValidFileName(Name) + ".xml");
                Save(path);
            });
        }
    }
}
