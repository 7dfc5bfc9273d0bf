/*
 * Holds the tester's status flags as boolean properties that raise PropertyChanged only when a
 * value actually changes. Every setter goes through Set, which compares the value, stores it and
 * then notifies with the property's name. Bindings therefore update once per real change, and
 * repeated writes of the same value raise no event. All flags start false except
 * MustBeInitialized.
 */
using System;
using System.ComponentModel;

namespace WELRORA.Lib
{
    /// <summary>
    /// The state of the tester as shown by the status bar; each change is notified, so windows
    /// bind to it.
    /// </summary>
    public class TesterStateStruct : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised after the field has been stored, so a handler that reads the property sees the
        /// new value.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public bool CommunicationError
        {
            get { return communicationError; }
            // The name passed to Set must match the property name exactly, or bindings to this
            // property will not refresh; the same holds for every setter below.
            set { Set(ref communicationError, value, "CommunicationError"); }
        }
        private bool communicationError;

        public bool Error
        {
            get { return error; }
            set { Set(ref error, value, "Error"); }
        }
        private bool error;

        public bool Homing
        {
            get { return homing; }
            set { Set(ref homing, value, "Homing"); }
        }
        private bool homing;

        public bool Initializing
        {
            get { return initializing; }
            set { Set(ref initializing, value, "Initializing"); }
        }
        private bool initializing;

        public bool JoysticksEnabled
        {
            get { return joysticksEnabled; }
            set { Set(ref joysticksEnabled, value, "JoysticksEnabled"); }
        }
        private bool joysticksEnabled;

        /// <summary>
        /// Stored next to JoysticksEnabled so that the joystick state from before a tool protection
        /// error can be kept; this class only stores the value and never acts on it.
        /// </summary>
        public bool JoysticksEnabledBeforeToolProtectionError
        {
            get { return joysticksEnabledBeforeToolProtectionError; }
            set { Set(ref joysticksEnabledBeforeToolProtectionError, value, "JoysticksEnabledBeforeToolProtectionError"); }
        }
        private bool joysticksEnabledBeforeToolProtectionError;

        public bool MustBeHomed
        {
            get { return mustBeHomed; }
            set { Set(ref mustBeHomed, value, "MustBeHomed"); }
        }
        private bool mustBeHomed;

        /// <summary>
        /// True until the tester has been initialized successfully.
        /// </summary>
        public bool MustBeInitialized
        {
            get { return mustBeInitialized; }
            set { Set(ref mustBeInitialized, value, "MustBeInitialized"); }
        }
        /// <summary>
        /// The initializer sets the field directly, bypassing Set, so a new instance starts true
        /// without raising any event.
        /// </summary>
        private bool mustBeInitialized = true;

        /// <summary>
        /// Positioning is tracked per axis (X, Y, Z, P, T), whereas TesterStateFlags has a single
        /// Positioning bit.
        /// </summary>
        public bool PositioningX
        {
            get { return positioningX; }
            set { Set(ref positioningX, value, "PositioningX"); }
        }
        private bool positioningX;

        public bool PositioningY
        {
            get { return positioningY; }
            set { Set(ref positioningY, value, "PositioningY"); }
        }
        private bool positioningY;

        public bool PositioningZ
        {
            get { return positioningZ; }
            set { Set(ref positioningZ, value, "PositioningZ"); }
        }
        private bool positioningZ;

        public bool PositioningP
        {
            get { return positioningP; }
            set { Set(ref positioningP, value, "PositioningP"); }
        }
        private bool positioningP;

        public bool PositioningT
        {
            get { return positioningT; }
            set { Set(ref positioningT, value, "PositioningT"); }
        }
        private bool positioningT;

        public bool SelectingSensor
        {
            get { return selectingSensor; }
            set { Set(ref selectingSensor, value, "SelectingSensor"); }
        }
        private bool selectingSensor;

        public bool Testing
        {
            get { return testing; }
            set { Set(ref testing, value, "Testing"); }
        }
        private bool testing;

        public bool ToolProtectionError
        {
            get { return toolProtectionError; }
            set { Set(ref toolProtectionError, value, "ToolProtectionError"); }
        }
        private bool toolProtectionError;

        /// <summary>
        /// Writes and notifies only when the value differs: setting Homing to true twice in a row
        /// raises one event.
        /// </summary>
        private void Set(ref bool field, bool value, string name)
        {
            if (field != value)
            {
                field = value;
                // The delegate is copied to a local, so a handler that unsubscribes on another
                // thread between the null check and the call cannot make the call hit null.
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null)
                    handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
