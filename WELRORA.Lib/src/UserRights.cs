using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// What a user may do; set from the user's level by <see cref="User.ResetUserRightsAccordingToLevel"/>.
    /// </summary>
    [Serializable]
    public class UserRights
    {
        public bool MayEditCalibrationData { get; set; }
        public bool MayManuallyControlMeasurementUnits { get; set; }
    }
}
