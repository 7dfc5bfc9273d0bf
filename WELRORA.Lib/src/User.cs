using System;
using System.Collections.Generic;

namespace WELRORA.Lib
{
    /// <summary>
    /// An operator of the tester, saved as one XML file per user.
    /// </summary>
    [Serializable]
    public class User
    {
        public string Name { get; set; }
        public EnOperatorLevel Level { get; set; }
        public UserRights UserRights { get; set; }

        /// <summary>
        /// Replaces the rights by those of the level: from SuperUser on a user may control the
        /// measurement units by hand, from Administrator on also edit calibration data.
        /// </summary>
        public void ResetUserRightsAccordingToLevel()
        {
            UserRights = new UserRights
            {
                MayManuallyControlMeasurementUnits = Level >= EnOperatorLevel.SuperUser,
                MayEditCalibrationData = Level >= EnOperatorLevel.Administrator,
            };
        }

        /// <summary>
        /// The first user of the list with that name, ignoring case; null when there is none.
        /// </summary>
        public static User GetUserByName(List<User> users, string name)
        {
            if (users == null || name == null)
                return null;

            foreach (User user in users)
            {
                if (user != null && string.Equals(user.Name, name, StringComparison.OrdinalIgnoreCase))
                    return user;
            }
            return null;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
