using System;
using System.ComponentModel;
using System.Globalization;

namespace WELRORA.Statistics
{
    /// <summary>
    /// Running statistics of a series of values: count, mean, standard deviation (n - 1), minimum
    /// and maximum. Values are added one at a time and cannot be removed; Initialize starts again.
    /// The running state (Count, Mean, SumOfSquaredDeviations, Min, Max) is public read/write, so
    /// XmlSerializer stores and restores it with the sample files and adding can go on afterwards.
    /// </summary>
    [Serializable]
    public class GeneralStatistics : INotifyPropertyChanged
    {
        public int Count { get; set; }

        public double Mean { get; set; }

        /// <summary>
        /// Sum of the squared deviations from the mean (updated by Welford's method).
        /// </summary>
        public double SumOfSquaredDeviations { get; set; }

        /// <summary>
        /// Smallest value added; 0 while there is none.
        /// </summary>
        public double Min { get; set; }

        /// <summary>
        /// Largest value added; 0 while there is none.
        /// </summary>
        public double Max { get; set; }

        /// <summary>
        /// Sample standard deviation; 0 for fewer than two values.
        /// </summary>
        public double StandardDeviation
        {
            get { return Count > 1 ? Math.Sqrt(SumOfSquaredDeviations / (Count - 1)) : 0; }
        }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Forgets all values and tells the views.
        /// </summary>
        public void Initialize()
        {
            Count = 0;
            Mean = 0;
            SumOfSquaredDeviations = 0;
            Min = 0;
            Max = 0;
            OnStatisticsChanged();
        }

        /// <summary>
        /// Adds a value to the running statistics without telling the views (for statistics that
        /// are only stored).
        /// </summary>
        public void Add(double value)
        {
            Count++;
            double delta = value - Mean;
            Mean += delta / Count;
            SumOfSquaredDeviations += delta * (value - Mean);
            if (Count == 1)
            {
                Min = Max = value;
            }
            else
            {
                Min = Math.Min(Min, value);
                Max = Math.Max(Max, value);
            }
        }

        /// <summary>
        /// Adds a value and tells the views that the statistics changed.
        /// </summary>
        public void AddAndRecalculate(double value)
        {
            Add(value);
            OnStatisticsChanged();
        }

        void OnStatisticsChanged()
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                foreach (string name in new[] { "Count", "Mean", "SumOfSquaredDeviations", "Min", "Max", "StandardDeviation" })
                {
                    handler(this, new PropertyChangedEventArgs(name));
                }
            }
        }

        public override string ToString()
        {
            if (Count == 0)
            {
                return "N = 0";
            }
            return string.Format(CultureInfo.InvariantCulture, "N = {0}, Mean = {1:G6}, StdDev = {2:G6}, Min = {3:G6}, Max = {4:G6}",
                Count, Mean, StandardDeviation, Min, Max);
        }
    }
}
