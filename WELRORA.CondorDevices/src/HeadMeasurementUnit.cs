using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using WELRORA.Lib;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// A measurement unit mounted in the head: its sensors are selected through the head and
    /// measure through the ADC. Units with a P axis must home it before use.
    /// </summary>
    public abstract class HeadMeasurementUnit : IMeasurementUnit
    {
        private IHead head;
        private IAdc adc;
        private IAxisRotational axisP;
        private bool homed;

        protected HeadMeasurementUnit()
        {
        }

        protected HeadMeasurementUnit(HeadMUInfo info, IHead head, IAdc adc, IAxisRotational axisP)
        {
            Info = info;
            this.head = head;
            this.adc = adc;
            this.axisP = axisP;
            Ok = (info != null) && (head != null);
        }

        public HeadMUInfo Info { get; set; }

        [XmlIgnore]
        public string Name
        {
            get { return Info == null ? null : Info.Name; }
        }

        [XmlIgnore]
        public string SerialNumber
        {
            get { return Info == null ? null : Info.SerialNumber; }
        }

        [XmlIgnore]
        public bool Ok { get; private set; }

        [XmlIgnore]
        public abstract MeasurementUnitType MuType { get; }

        [XmlIgnore]
        public List<SensorInfo> Sensors
        {
            get { return Info == null ? null : Info.Sensors; }
        }

#pragma warning disable 67 // a head unit has no tool memory, so there is no tool change to report
        public event EventHandler<ToolChangedEventArgs> ToolChanged;
#pragma warning restore 67

        /// <summary>
        /// The position of the head's active sensor in Sensors; -1 without one.
        /// </summary>
        private int CurrentSensorIndex
        {
            get
            {
                if (head == null || Sensors == null)
                    return -1;
                return Sensors.IndexOf(head.CurrentlyActiveSensor);
            }
        }

        public void Initialize()
        {
            Ok = (Info != null) && (head != null);
        }

        /// <summary>
        /// A unit with a P axis must home it once after it was loaded, away from the work
        /// piece, with tool protection off, and null the ADC afterwards.
        /// </summary>
        public bool MustBeHomed(out bool homingAllowedAtAnyPosition, out bool disableToolProtectionWhileHoming, out bool nullAdAfterHoming)
        {
            bool mustBeHomed = (axisP != null) && !homed;
            homingAllowedAtAnyPosition = false;
            disableToolProtectionWhileHoming = mustBeHomed;
            nullAdAfterHoming = mustBeHomed;
            return mustBeHomed;
        }

        public bool Home()
        {
            if (axisP != null)
                axisP.Home();
            homed = true;
            return true;
        }

        public void PowerDown()
        {
            if (head != null)
                head.SetLight(0);
        }

        /// <summary>
        /// Turns the sensor of a unit with a P axis straight (P at 0) before the tool goes down.
        /// </summary>
        public void PrepareTouchdown()
        {
            if (axisP != null && homed)
                axisP.SetAbsPositionRotational(0);
        }

        /// <summary>
        /// Met when the kind of unit matches (or none is asked for) and a sensor has the
        /// preferred type (or none is asked for).
        /// </summary>
        public bool MeetsRequirements(MeasurementUnitRequirements muRequirements)
        {
            if (muRequirements == null)
                return true;
            if (muRequirements.MuType.HasValue && muRequirements.MuType.Value != MuType)
                return false;
            return FindSensors(muRequirements.PreferredSensor).Count > 0;
        }

        /// <summary>
        /// The sensor for the first requirement this unit meets: the active sensor when it
        /// suits, else the first one that does. Changing the sensor needs the unload position.
        /// Without requirements the active (or first) sensor is taken.
        /// </summary>
        public bool FindBestSensorAndTools(ICollection<MeasurementUnitRequirements> muRequirements,
            out int positionId, out bool mustBeChanged,
            out bool mustBeInUnloadPositionToChangeSensor, out SensorInfo bestSensor)
        {
            int current = CurrentSensorIndex;
            positionId = Math.Max(0, current);
            mustBeChanged = false;
            mustBeInUnloadPositionToChangeSensor = false;
            bestSensor = null;
            if (Sensors == null || Sensors.Count == 0)
                return false;

            if (muRequirements == null || muRequirements.Count == 0)
            {
                return SelectCandidate(new List<int> { positionId }, current, out positionId, out mustBeChanged,
                    out mustBeInUnloadPositionToChangeSensor, out bestSensor);
            }
            foreach (MeasurementUnitRequirements requirements in muRequirements)
            {
                if (requirements.MuType.HasValue && requirements.MuType.Value != MuType)
                    continue;
                List<int> candidates = FindSensors(requirements.PreferredSensor);
                if (candidates.Count > 0)
                {
                    return SelectCandidate(candidates, current, out positionId, out mustBeChanged,
                        out mustBeInUnloadPositionToChangeSensor, out bestSensor);
                }
            }
            return false;
        }

        public bool FindSensorByIndex(int index, out int positionId, out bool mustBeChanged, out bool mustBeInUnloadPositionToChangeSensor)
        {
            positionId = index;
            mustBeChanged = false;
            mustBeInUnloadPositionToChangeSensor = false;
            if (Sensors == null || index < 0 || index >= Sensors.Count)
                return false;
            mustBeChanged = index != CurrentSensorIndex;
            mustBeInUnloadPositionToChangeSensor = mustBeChanged;
            return true;
        }

        public void SelectSensorBySensorInfo(int positionId)
        {
            if (head != null)
                head.SelectSensor(positionId);
        }

        public UserControl GetUserControlManualControl(MachineParameters machineParameters)
        {
            return DeviceViews.CreateManualControlView(this, head);
        }

        public Window GetWindowForEditingMU(IMuInfoSaver muInfoSaver, Window ownerWindow, MachineParameters machineParameters)
        {
            return new WindowEditMuInfo(Info, GetType().Name, muInfoSaver, null, ownerWindow, machineParameters);
        }

        public override string ToString()
        {
            return string.Format("{0} '{1}' serial {2}", MuType, Name, SerialNumber);
        }

        private bool SelectCandidate(List<int> candidates, int current, out int positionId, out bool mustBeChanged,
            out bool mustBeInUnloadPositionToChangeSensor, out SensorInfo bestSensor)
        {
            positionId = candidates.Contains(current) ? current : candidates[0];
            mustBeChanged = positionId != current;
            mustBeInUnloadPositionToChangeSensor = mustBeChanged;
            bestSensor = Sensors[positionId];
            return true;
        }

        /// <summary>
        /// The positions of the sensors of the preferred type; all of them without a preference.
        /// </summary>
        private List<int> FindSensors(SensorRequirements preferredSensor)
        {
            var result = new List<int>();
            if (Sensors == null)
                return result;
            for (int i = 0; i < Sensors.Count; i++)
            {
                SensorInfo sensor = Sensors[i];
                if (sensor == null)
                    continue;
                if (preferredSensor == null || !preferredSensor.SensorType.HasValue)
                {
                    result.Add(i);
                    continue;
                }
                double min, max;
                string name;
                SensorType type;
                if (SensorTypeInfo.GetSensorValuesInNewton(sensor.V3xSensorType, out min, out max, out name, out type)
                    && type == preferredSensor.SensorType.Value)
                {
                    result.Add(i);
                }
            }
            return result;
        }
    }
}
