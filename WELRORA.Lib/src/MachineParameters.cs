using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using WELRORA.ResultCodes;
using WELRORA.UtilsManaged;

namespace WELRORA.Lib
{
    /// <summary>
    /// What the windows share: the folders, the current user and the tester.
    /// </summary>
    public class MachineParameters
    {
        private readonly object sync = new object();
        private ObservableCollection<ResultCodeGroup> resultCodeGroups;

        /// <summary>
        /// The folders lie below baseDir; dirForMethods is usually replaced by the setting.
        /// </summary>
        public MachineParameters(string baseDir)
        {
            dirForMethods = Path.Combine(baseDir, "Methods");
            exportDir = Path.Combine(baseDir, "Export");
            tmpDir = Path.Combine(baseDir, "Tmp");
            configDirUsers = Path.Combine(baseDir, "Configuration", "Users");
            dirResultCodes = Path.Combine(baseDir, "ResultCodes");
        }

        public string dirForMethods;
        public string exportDir;
        public string tmpDir;

        /// <summary>
        /// One XML file per user.
        /// </summary>
        public string configDirUsers;

        /// <summary>
        /// The result code groups with their pictures.
        /// </summary>
        public string dirResultCodes;

        public User currentUser { get; set; }

        /// <summary>
        /// The rights of the current user; null when no user is chosen.
        /// </summary>
        public UserRights currentRights
        {
            get
            {
                User user = currentUser;
                return user != null ? user.UserRights : null;
            }
        }

        public ITester tester { get; set; }

        public void CreateDirectories()
        {
            Utils.CreateDirectories(dirForMethods, exportDir, tmpDir, configDirUsers, dirResultCodes);
        }

        /// <summary>
        /// The result code groups of dirResultCodes, read on first use; example groups are
        /// written there first when it holds none.
        /// </summary>
        public ObservableCollection<ResultCodeGroup> ResultCodeGroups
        {
            get
            {
                lock (sync)
                {
                    if (resultCodeGroups == null)
                    {
                        ResultCodeGroup.GenerateResultCodeGroupsIfNeeded(dirResultCodes);
                        ResultCode.ImageDirectory = dirResultCodes;
                        resultCodeGroups = ResultCodeGroup.GetResultCodeGroups(dirResultCodes);
                    }
                    return resultCodeGroups;
                }
            }
            set
            {
                lock (sync)
                {
                    resultCodeGroups = value;
                }
            }
        }

        /// <summary>
        /// Adds the error to the tester's error list; traced only when there is no tester.
        /// </summary>
        public void AddError(ErrorMsgExtended errorMsg)
        {
            ITester t = tester;
            if (t != null)
                t.AddError(errorMsg);
            else
                Trace.WriteLine(Utils.Timestamp + "Error: " + errorMsg);
        }

        public void AddError(ExceptionForUI ex)
        {
            AddError(ex.ErrorMsg);
        }

        public void AddError(Exception ex)
        {
            AddError(new ErrorMsgExtended { ErrorString = ex.Message, TypeName = ex.GetType().Name });
        }
    }
}
