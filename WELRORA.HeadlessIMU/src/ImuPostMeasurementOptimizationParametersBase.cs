/*
 * Abstract base for parameter sets that turn an impact measurement into force, energy and position
 * results; derived types supply the calculation, drawing, data and cloning methods. The base
 * stores the force-position filter and raises PropertyChanged when it is replaced, so bound
 * editors update. Static helpers build the filters offered for selection, ending with the
 * recommended one.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;

using System.Windows;
using System.Windows.Controls;

using WELRORA.Dsp;
using WELRORA.UtilsManaged;

namespace WELRORA.HeadlessIMU
{
    /// <summary>
    /// XmlInclude names the two derived types so XmlSerializer can write and read them through a
    /// base-typed reference.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(ImuPostMeasurementOptimizationParameters))]
    [XmlInclude(typeof(ImuPostMeasurementOptimizationParameters2))]

    public abstract class ImuPostMeasurementOptimizationParametersBase : INotifyPropertyChanged, ICloneable
    {
        #region fields
        /// <summary>
        /// Starts null; nothing in this class assigns a default filter.
        /// </summary>
        BaseDigitalFilter _filterForcePosition = null;

        #endregion

        #region methods
        public abstract void ClearIntermediateResults();
        public abstract void Calculate(MeasurementImpact measurement, out IntermediateResultsImpact intermediateResults);
        public abstract void CalculateAndDraw(Grid grid, ref int row, bool showAllSteps, MeasurementImpact measurement);

        /// <summary>
        /// Every parameter type, derived ones included, gets the same editor control, given this
        /// instance and the change callback.
        /// </summary>
        public UIElement GetEditControl(IOptimizationParametersForceChanged parametersChanged)
        {
            return new UserControlImuPostMeasurementOptimizationParameters2(this, parametersChanged);
        }

        #endregion
        #region properties
        public BaseDigitalFilter FilterForcePosition
        {
            get { return _filterForcePosition; }
            set
            {
                // Reference comparison, so assigning the same filter instance again raises no
                // notification.
                if (_filterForcePosition != value )
                {
                    _filterForcePosition = value;
                    OnPropertyChanged("FilterForcePosition");
                }
            }
        }
        /// <summary>
        /// Default returns zero for all three outputs; overrides can supply real values.
        /// </summary>
        public virtual void Calculate(MeasurementImpact measurement, out Double peakForce, out Double prePeakEnergy, out Double postPeakEnergy)
        {
            peakForce = 0;
            prePeakEnergy = 0;
            postPeakEnergy = 0;
        }

        /// <summary>
        /// These auto-properties raise no PropertyChanged, unlike FilterForcePosition, so bound
        /// views are not told when they change.
        /// </summary>
        public double FallbackValue { get; set; }

        public bool OffsetCompensation { get; set; }

        public bool EnableFallback { get; set; }

        #endregion

        #region Notifications
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string name)
        {
            // Copying the handler to a local keeps a subscriber that detaches after the null check
            // from causing a null call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        public abstract Point[] GetForcePositionData(MeasurementImpact measurement);
        public abstract Point[] GetEnergyPositionData(MeasurementImpact measurement);

        public abstract object Clone();
        #endregion
        #region static

        /// <summary>
        /// Builds new instances on each call, so callers can change one without affecting later
        /// lists; every filtered option uses the same 31000 cutoff.
        /// </summary>
        public static IDigitalFilter[] GetSuitableFilters()
        {
            #region def passbands
            double passBand = 31000;
            #endregion


            return new IDigitalFilter[]
            {
                new NoFilter(),

                new LowPassFilterFirstOrder() { CutoffFrequency = passBand },

                new LowPassButterworthFilter()
                {
                    CutoffFrequency = passBand,
                    order = 6
                },

                GetRecommendedFilter()


            };
        }
        public static BaseDigitalFilter GetRecommendedFilter()
        {
            #region def passbands
            double passBand = 31000;
            #endregion
            // Same cutoff as the list above but order 3 instead of 6.
            return new LowPassButterworthDirectForm2FiltFilt()
            {
                CutoffFrequency = passBand,
                order = 3
            };
        }
        #endregion
    }
}
