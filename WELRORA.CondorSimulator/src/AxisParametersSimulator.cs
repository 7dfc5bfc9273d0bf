/*
 * Holds one axis's simulated state and settings behind properties, so a bound view refreshes when
 * any of them changes. Each setter stores the value and raises PropertyChanged with the property's
 * name. It does so only when the new value differs from the stored one, so writing the same value
 * again raises nothing. No ranges or relations are enforced: nothing here keeps MinWorkArea below
 * MaxWorkArea, or Destination and PositionInSteps inside them. Any such rule has to be kept by the
 * code that sets these properties.
 */
using System.ComponentModel;

namespace WELRORA.CondorSimulator
{
    public class AxisParametersSimulator : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields. Inside the class they are written only by the matching setters, which is
        /// what keeps every change paired with a notification.
        /// </summary>
        private int positionInSteps;
        private bool error;
        private bool sensorHome;
        private bool sensorEnd;
        private int scntAxis;
        private int stepsPerSec;
        private int speedFactor;
        private int speedDecrement;
        private bool swapAxis;
        private int minWorkArea;
        private int maxWorkArea;
        private bool enabled;
        private int destination;
        private bool ramp;
        private bool boost;

        public int PositionInSteps
        {
            get { return positionInSteps; }
            set
            {
                // Comparing before assigning is what suppresses repeat notifications. For example,
                // setting PositionInSteps to 500 twice in a row raises one event, not two.
                if (positionInSteps != value)
                {
                    positionInSteps = value;
                    // The name is a string literal, and bound views match it against the property
                    // name. Renaming the property without changing this string leaves those views
                    // without updates.
                    OnPropertyChanged("PositionInSteps");
                }
            }
        }
        public bool Error
        {
            get { return error; }
            set
            {
                if (error != value)
                {
                    error = value;
                    OnPropertyChanged("Error");
                }
            }
        }
        public bool SensorHome
        {
            get { return sensorHome; }
            set
            {
                if (sensorHome != value)
                {
                    sensorHome = value;
                    OnPropertyChanged("SensorHome");
                }
            }
        }
        public bool SensorEnd
        {
            get { return sensorEnd; }
            set
            {
                if (sensorEnd != value)
                {
                    sensorEnd = value;
                    OnPropertyChanged("SensorEnd");
                }
            }
        }
        public int ScntAxis
        {
            get { return scntAxis; }
            set
            {
                if (scntAxis != value)
                {
                    scntAxis = value;
                    OnPropertyChanged("ScntAxis");
                }
            }
        }

        public int StepsPerSec
        {
            get { return stepsPerSec; }
            set
            {
                if (stepsPerSec != value)
                {
                    stepsPerSec = value;
                    OnPropertyChanged("StepsPerSec");
                }
            }
        }

        public int SpeedFactor
        {
            get { return speedFactor; }
            set
            {
                if (speedFactor != value)
                {
                    speedFactor = value;
                    OnPropertyChanged("SpeedFactor");
                }
            }
        }

        public int SpeedDecrement
        {
            get { return speedDecrement; }
            set
            {
                if (speedDecrement != value)
                {
                    speedDecrement = value;
                    OnPropertyChanged("SpeedDecrement");
                }
            }
        }

        public bool SwapAxis
        {
            get { return swapAxis; }
            set
            {
                if (swapAxis != value)
                {
                    swapAxis = value;
                    OnPropertyChanged("SwapAxis");
                }
            }
        }

        public int MinWorkArea
        {
            get { return minWorkArea; }
            set
            {
                if (minWorkArea != value)
                {
                    minWorkArea = value;
                    OnPropertyChanged("MinWorkArea");
                }
            }
        }

        public int MaxWorkArea
        {
            get { return maxWorkArea; }
            set
            {
                if (maxWorkArea != value)
                {
                    maxWorkArea = value;
                    OnPropertyChanged("MaxWorkArea");
                }
            }
        }

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                if (enabled != value)
                {
                    enabled = value;
                    OnPropertyChanged("Enabled");
                }
            }
        }

        public int Destination
        {
            get { return destination; }
            set
            {
                if (destination != value)
                {
                    destination = value;
                    OnPropertyChanged("Destination");
                }
            }
        }

        public bool Ramp
        {
            get { return ramp; }
            set
            {
                if (ramp != value)
                {
                    ramp = value;
                    OnPropertyChanged("Ramp");
                }
            }
        }

        public bool Boost
        {
            get { return boost; }
            set
            {
                if (boost != value)
                {
                    boost = value;
                    OnPropertyChanged("Boost");
                }
            }
        }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Raised once per real change, with the property name as argument. Listeners that need
        /// several values read them back through the getters.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Protected and virtual, so a derived class can react to every property change in one
        /// place or alter how it is announced.
        /// </summary>
        protected virtual void OnPropertyChanged(string name)
        {
            // The delegate is copied to a local before the null check. If another thread removes
            // the last handler between the check and the call, the call still uses a non-null
            // delegate.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion
    }
}
