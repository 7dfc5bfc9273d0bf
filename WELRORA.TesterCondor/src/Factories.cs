/*
 * Static helpers that gather the known serializable types from Lib, HeadlessIMU and CondorDevices
 * and use them to read samples, measurements, methods, measurement units, axes and tool properties
 * from XML. Samples and measurements are read in two steps: the shared XmlUtils reader picks the
 * concrete object, then that object's own XmlRead finishes the job. Methods are deserialized in
 * one pass and then brought up to date with Update. The same type lists are handed to
 * BaseMeasurement by InjectTypes, and the class also builds example users and methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using WELRORA.TesterCondor;


namespace WELRORA.TesterCondor
{
    /// <summary>
    /// ComVisible(false) keeps this class out of the COM type library.
    /// </summary>
    [ComVisible(false)]
    public static class Factories
    {
        /// <summary>
        /// Builds four example users: two at Operator level, one Administrator and one Service.
        /// </summary>
        public static List<Lib.User> GenerateExampleUsers()
        {
            List<Lib.User> result = new List<Lib.User>()
            {
                new Lib.User()
                {
                    Name = "Operator1",
                    Level = Lib.EnOperatorLevel.Operator
                },
                new Lib.User()
                {
                    Name = "Operator2",
                    Level = Lib.EnOperatorLevel.Operator
                },
                new Lib.User()
                {
                    Name = "Administrator",
                    Level = Lib.EnOperatorLevel.Administrator
                },
                new Lib.User()
                {
                    Name = "Service",
                    Level = Lib.EnOperatorLevel.Service
                },
            };

            // Rights are reset only after the initializers have set each Level, so every user gets
            // the rights for its own level.
            foreach (Lib.User user in result)
                user.ResetUserRightsAccordingToLevel();

            return result;
        }

        /// <summary>
        /// Each call returns a new array of eight methods in this fixed order.
        /// </summary>
        public static Lib.BaseMethod[] GetExampleMethods()
        {
            // Writes a trace line on every call.
            Trace.WriteLine("GetExampleMethods");

            return new Lib.BaseMethod[] 
            { 
                new HeadlessIMU.MethodVelocity("Velocity Test"),
                HeadlessIMU.MethodImpact.GetExampleMethod("Impact Test"),
                HeadlessIMU.MethodImpact.GetExampleMethodWithTouchdown("Impact Test with TD"),
                HeadlessIMU.MethodImpactFatigue.GetExampleMethod("Fatigue Test"),
                Lib.MethodShear.GetFastTestSampleNonDestructive("Sheartest non-destructive"),
                Lib.MethodShear.GetFastTestSampleDestructive("Sheartest destructive"),
                Lib.MethodPull.GetExampleMethod("PullTest non-destructive"),
                Lib.MethodPull.GetExampleMethodDestructive("PullTest destructive"),
            };
        }

        public static Lib.BaseSample XmlReadSample(string fileName)
        {
            // The file's type is found here; its own XmlRead then reads the method it holds (and,
            // for impact samples, the sample's measurement files).
            Lib.BaseSample sample = UtilsManaged.XmlUtils.XmlRead<Lib.BaseSample>(fileName, GetAllSampleTypes()); 
            // A null result is passed straight through. The cast is needed because XmlRead returns
            // a type less specific than BaseSample.
            return sample == null ? null : (Lib.BaseSample)sample.XmlRead(fileName);
        }

        public static Lib.IMeasurementUnit XmlReadMu(string fileName)
        {
            // Only CondorDevices measurement-unit types are accepted here.
            return UtilsManaged.XmlUtils.DeserializeFile<Lib.IMeasurementUnit>(fileName, GetAllMUTypes());
        }

        public static Lib.IAxis XmlReadAxis(string fileName)
        {
            // Only these two axis parameter types are accepted; a file holding any other IAxis
            // type is not covered by this list.
            Type[] types = new Type[]
            {
                typeof(CondorDevices.AxisParametersLinear),
                typeof(CondorDevices.AxisParametersRotational),
            };

            // The interface is the target type and the list gives the concrete classes the file
            // may hold.
            return UtilsManaged.XmlUtils.DeserializeFile<Lib.IAxis>(fileName, types);
        }

        public static HeadlessIMU.ToolProperties XmlReadToolProperties(string fileName)
        {
            Type[] types = new Type[]
            {
                typeof(HeadlessIMU.ToolProperties),
            };

            return UtilsManaged.XmlUtils.DeserializeFile<HeadlessIMU.ToolProperties>(fileName, types);
        }

        public static Lib.BaseMeasurement XmlReadMeasurement(string fileName)
        {
            // As for samples: the measurement's own XmlRead reads the method it holds.
            Lib.BaseMeasurement measurement = UtilsManaged.XmlUtils.XmlRead<Lib.BaseMeasurement>(fileName, GetAllMeasurementTypes());
            // Same null pass-through and cast as for samples.
            return measurement == null ? null : (Lib.BaseMeasurement)measurement.XmlRead(fileName);
        }

        public static Lib.BaseMethod XmlReadMethod(string fileName)
        {
            // The type list covers both Lib and HeadlessIMU methods.
            Lib.BaseMethod result = UtilsManaged.XmlUtils.DeserializeFile<Lib.BaseMethod>(fileName, GetAllMethodTypes());

            // When deserialization gives null, neither PathName nor Update is touched.
            if (result != null)
            {
                // PathName is set before Update so the method carries its source file from then
                // on.
                result.PathName = fileName;
                result.Update();
            }

            return result;
        }

        public static Lib.BaseMethod XmlReadMethodFromXmlString(string xmlString)
        {
            // Same types as XmlReadMethod, but there is no file, so PathName is left as
            // deserialized.
            Lib.BaseMethod result = UtilsManaged.Utils.DeserializeXmlString<Lib.BaseMethod>(xmlString, GetAllMethodTypes());

            if (result != null)
                result.Update();

            return result;
        }

        /// <summary>
        /// Use this method to determine all types derived from BaseSample
        /// </summary>
        public static Type[] GetAllSampleTypes()
        {
            List<Type> types = new List<Type>();

            // Lib types come first, then HeadlessIMU types. Duplicates are not removed.
            types.AddRange(Lib.Factories.GetAllSampleTypes());

            types.AddRange(HeadlessIMU.Factories.GetAllSampleTypes());

            return types.ToArray();
        }

        public static Type[] GetAllMUInfoTypes()
        {
            List<Type> types = new List<Type>();
            // Only CondorDevices supplies MU info types. Each call copies them into a new array.
            types.AddRange(CondorDevices.Factories.GetAllMUInfoTypes());

            return types.ToArray();
        }

        public static Type[] GetAllMUTypes()
        {
            List<Type> types = new List<Type>();
            types.AddRange(CondorDevices.Factories.GetAllMUTypes());

            return types.ToArray();
        }

        public static Type[] GetAllMeasurementTypes()
        {
            List<Type> types = new List<Type>();

            types.AddRange(Lib.Factories.GetAllMeasurementTypes());

            types.AddRange(HeadlessIMU.Factories.GetAllMeasurementTypes());

            return types.ToArray();
        }

        public static Type[] GetAllMethodTypes()
        {
            List<Type> types = new List<Type>();

            types.AddRange(Lib.Factories.GetAllMethodTypes());

            types.AddRange(HeadlessIMU.Factories.GetAllMethodTypes());

            return types.ToArray();
        }

        public static void InjectTypes()
        {
            // Passes three lists in this order: every method type, the TesterCondor type alone,
            // and every MU type.
            Lib.BaseMeasurement.InjectDerivedTypes
            (
                GetAllMethodTypes(), 
                new Type[] 
                { 
                    typeof(TesterCondor)
                }, 
                GetAllMUTypes()
            );
        }
    }
}
