using System;
using System.ComponentModel;
using System.Windows;
using System.Xml.Serialization;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// One axis of a dual stage board: its settings, saved with the board, and its last known
    /// state. Positions are in the axis' unit (m or rad) here and in steps on the board
    /// (StepsPerUnit converts). The axis moves through the stage it belongs to.
    /// </summary>
    [XmlInclude(typeof(AxisParametersLinear))]
    [XmlInclude(typeof(AxisParametersRotational))]
    public abstract class AxisParameters : INotifyPropertyChanged
    {
        private CondorControllerBoardDualStage stage;
        private int index;
        private int positionInSteps;
        private bool active;

        public string Name { get; set; }

        /// <summary>
        /// Steps per m (linear) or per rad (rotational).
        /// </summary>
        public double StepsPerUnit { get; set; }

        /// <summary>
        /// The positions the axis may be sent to, in m or rad; home is 0.
        /// </summary>
        public double WorkAreaMin { get; set; }
        public double WorkAreaMax { get; set; }

        /// <summary>
        /// In m/s or rad/s: moves without a velocity of their own, homing, and the joystick at
        /// full deflection.
        /// </summary>
        public double Velocity { get; set; }

        /// <summary>
        /// True while the axis moves.
        /// </summary>
        [XmlIgnore]
        public bool Active
        {
            get { return active; }
        }

        public event ProgressChangedEventHandler ProgressChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The last position read from the board, in m or rad.
        /// </summary>
        protected double Position
        {
            get { return StepsPerUnit == 0 ? 0 : positionInSteps / StepsPerUnit; }
        }

        internal CondorControllerBoardDualStage Stage
        {
            get { return stage; }
        }

        internal int Index
        {
            get { return index; }
        }

        internal void Link(CondorControllerBoardDualStage stage, int index)
        {
            this.stage = stage;
            this.index = index;
        }

        internal int ToSteps(double position)
        {
            return (int)Math.Round(position * StepsPerUnit);
        }

        /// <summary>
        /// A velocity in steps/s, at least 1; velocity 0 or less means the axis' own.
        /// </summary>
        internal int ToStepsPerSecond(double velocity)
        {
            if (velocity <= 0)
                velocity = Velocity;
            return Math.Max(1, (int)Math.Round(velocity * StepsPerUnit));
        }

        internal bool IsInWorkArea(double position)
        {
            double halfStep = StepsPerUnit == 0 ? 0 : 0.5 / StepsPerUnit;
            return position >= WorkAreaMin - halfStep && position <= WorkAreaMax + halfStep;
        }

        /// <summary>
        /// The position with its unit, e.g. "12.500 mm" or "90.00°".
        /// </summary>
        internal abstract string FormatPosition(double position);

        internal void SetState(int positionInSteps, bool active)
        {
            bool changed = (this.positionInSteps != positionInSteps) || (this.active != active);
            this.positionInSteps = positionInSteps;
            this.active = active;
            if (changed)
                OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// The axis was set moving; the next read of the board tells when it stops.
        /// </summary>
        internal void MarkActive()
        {
            SetState(positionInSteps, true);
        }

        internal void ReportProgress(int percentage, string text)
        {
            var handler = ProgressChanged;
            if (handler != null)
                handler(this, new ProgressChangedEventArgs(percentage, text));
        }

        /// <summary>
        /// Moves to the position and returns when the axis stops there, or earlier when tool
        /// protection or an abort stops it. A position outside the work area is refused: the
        /// stage reports it as an error and nothing moves.
        /// </summary>
        protected void MoveTo(double position, double velocity)
        {
            if (stage == null)
                throw new InvalidOperationException(string.Format("Axis '{0}' belongs to no stage", Name));
            stage.MoveAxes(new[] { this }, new[] { position }, velocity);
        }

        /// <summary>
        /// Drives the axis to its home position, which becomes position 0.
        /// </summary>
        public void Home()
        {
            if (stage == null)
                throw new InvalidOperationException(string.Format("Axis '{0}' belongs to no stage", Name));
            stage.HomeAxes(new[] { this }, this);
        }

        /// <summary>
        /// A view of the axis' name, position and state.
        /// </summary>
        public object GetUserControlAxis()
        {
            return DeviceViews.CreateAxisView(this);
        }

        /// <summary>
        /// A window for the velocity and the work area; OK sends them to the board.
        /// </summary>
        public Window GetWindowEditAxis(Window ownerWindow)
        {
            return DeviceViews.CreateEditAxisWindow(this, ownerWindow);
        }

        public override string ToString()
        {
            return string.Format("{0} at {1}", Name, FormatPosition(Position));
        }

        protected void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
