using System;
using System.Collections.Generic;
using System.Linq;
using WELRORA.Lib;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// What WindowEditMuInfo edits: the type, name, serial number and sensors of a copy of a head
    /// unit's info, or of a new unit of the first type when there is no info. Save stores them
    /// as an info of the chosen type through the saver.
    /// </summary>
    public class MuInfoEditor
    {
        private readonly IMuInfoSaver muInfoSaver;

        public MuInfoEditor(HeadMUInfo muInfo, IMuInfoSaver muInfoSaver, MachineParameters machineParameters)
        {
            this.muInfoSaver = muInfoSaver;
            HeadMUInfo info = muInfo == null
                ? (HeadMUInfo)Activator.CreateInstance(MuInfoTypes.First())
                : CondorControllerBoardHead.ImageToMUInfo(CondorControllerBoardHead.MUInfoToImage(muInfo));
            MuInfoType = info.GetType();
            Name = info.Name;
            SerialNumber = info.SerialNumber;
            Sensors = info.Sensors;
            // As in the impact unit's editor: without machine parameters or rights the
            // calibration stays editable.
            UserRights rights = machineParameters != null ? machineParameters.currentRights : null;
            MayEditCalibrationData = rights == null || rights.MayEditCalibrationData;
        }

        public IEnumerable<Type> MuInfoTypes
        {
            get { return Factories.GetAllMUInfoTypes(); }
        }

        public Type MuInfoType { get; set; }

        public string Name { get; set; }

        public string SerialNumber { get; set; }

        public List<SensorInfo> Sensors { get; set; }

        public bool MayEditCalibrationData { get; private set; }

        public void Save()
        {
            var info = (HeadMUInfo)Activator.CreateInstance(MuInfoType);
            info.Name = Name;
            info.SerialNumber = SerialNumber;
            info.Sensors = Sensors;
            muInfoSaver.SaveMuInfo(info);
        }
    }
}
