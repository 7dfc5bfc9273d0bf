using System;
using System.Diagnostics;
using System.Management;
using System.Text.RegularExpressions;

namespace WELRORA.UtilsManaged
{
    public static partial class Utils
    {
        #region USB events

        static readonly TimeSpan UsbEventPollingInterval = TimeSpan.FromSeconds(2);

        /// <summary>
        /// A watcher for USB devices that appear; the caller adds its handler and starts it.
        /// </summary>
        public static ManagementEventWatcher StartListeningForUsbInsertedEvents()
        {
            return new ManagementEventWatcher(new WqlEventQuery("__InstanceCreationEvent", UsbEventPollingInterval, "TargetInstance ISA 'Win32_USBControllerDevice'"));
        }

        /// <summary>
        /// A watcher for USB devices that disappear; the caller adds its handler and starts it.
        /// </summary>
        public static ManagementEventWatcher StartListeningForUsbDeletedEvents()
        {
            return new ManagementEventWatcher(new WqlEventQuery("__InstanceDeletionEvent", UsbEventPollingInterval, "TargetInstance ISA 'Win32_USBControllerDevice'"));
        }

        /// <summary>
        /// Reads vendor and product id from the device id of a USB event, as "vid_04d8" and
        /// "pid_ff13". Returns false when the event carries no device; found tells whether the
        /// device id holds both ids (otherwise pid and vid are empty).
        /// </summary>
        public static bool GetPidVid(EventArrivedEventArgs e, bool removed, out string pid, out string vid, out bool found)
        {
            pid = "";
            vid = "";
            found = false;
            var target = e.NewEvent["TargetInstance"] as ManagementBaseObject;
            // Dependent is the path of the device, e.g.
            // \\PC\root\cimv2:Win32_PnPEntity.DeviceID="USB\\VID_04D8&PID_FF13\\123"
            string dependent = target == null ? null : target["Dependent"] as string;
            if (dependent == null)
            {
                return false;
            }
            Trace.WriteLine(string.Format("{0}USB device {1}: {2}", Timestamp, removed ? "removed" : "inserted", dependent));
            Match match = Regex.Match(dependent, @"VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                vid = "vid_" + match.Groups[1].Value.ToLowerInvariant();
                pid = "pid_" + match.Groups[2].Value.ToLowerInvariant();
                found = true;
            }
            return true;
        }

        #endregion
    }
}
