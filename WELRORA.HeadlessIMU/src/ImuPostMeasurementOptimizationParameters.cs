/*
 * Holds a legacy parameter set for post-measurement impact evaluation and hands all calculation to
 * ImuPostMeasurementOptimizationParameters2. Calculate and the force and energy data getters each
 * build a new converted copy from these settings and use its results. Nothing is cached here.
 * Clone copies the settings and gives the copy its own cloned filter.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WELRORA.Dsp;
using WELRORA.Lib;

namespace WELRORA.HeadlessIMU {

    [Serializable()]
    public class ImuPostMeasurementOptimizationParameters : ImuPostMeasurementOptimizationParametersBase {

        /// <summary>
        /// The conversion to ImuPostMeasurementOptimizationParameters2 carries neither
        /// FallbackDistance nor ZeroCrossingDetection, so neither one changes the calculated
        /// results.
        /// </summary>
        public double FallbackDistance { get; set; }
        public bool ZeroCrossingDetection  { get; set; }

        /// <summary>
        /// Defaults: offset compensation, zero-crossing detection and fallback are on, with
        /// fallback value 10.0 and distance 0.0.
        /// </summary>
        public ImuPostMeasurementOptimizationParameters() : base() {
            OffsetCompensation = true;
            ZeroCrossingDetection = true;

            EnableFallback = true;
            FallbackValue  = 10.0;
            FallbackDistance = 0.0;
        }

        /// <summary>
        /// No intermediate results are held here, so there is nothing to clear; CalculateAndDraw
        /// likewise draws nothing.
        /// </summary>
        public override void ClearIntermediateResults() {}

        public override void CalculateAndDraw(Grid grid, ref int row, bool showAllSteps, MeasurementImpact measurement) {}

        // Legacy holder, replaced by ImuPostMeasurementOptimizationParameters2 on load: it calculates as its conversion.
        public override void Calculate(MeasurementImpact measurement, out IntermediateResultsImpact intermediateResults) { new ImuPostMeasurementOptimizationParameters2(this).Calculate(measurement, out intermediateResults); }
        /// <summary>
        /// Each call converts anew and the new copy starts with an empty cache, so every call runs
        /// the full calculation again.
        /// </summary>
        public override Point[] GetForcePositionData(MeasurementImpact measurement) { return new ImuPostMeasurementOptimizationParameters2(this).GetForcePositionData(measurement); }
        public override Point[] GetEnergyPositionData(MeasurementImpact measurement) { return new ImuPostMeasurementOptimizationParameters2(this).GetEnergyPositionData(measurement); }

        //
        // cloning
        private ImuPostMeasurementOptimizationParameters(ImuPostMeasurementOptimizationParameters s) {
            // This constructor does not run the public one, so a null source leaves false and zero
            // values instead of the defaults set there.
            if (s != null) {
                if (s.FilterForcePosition != null) {
                    // A cloned filter means the copy and the source share no filter state.
                    FilterForcePosition = s.FilterForcePosition.Clone() as BaseDigitalFilter;
                }
                OffsetCompensation = s.OffsetCompensation;
                ZeroCrossingDetection = s.ZeroCrossingDetection;
                EnableFallback = s.EnableFallback;
                FallbackValue  = s.FallbackValue;
                FallbackDistance = s.FallbackDistance;
            }
        }

        public override object Clone() {
            return new ImuPostMeasurementOptimizationParameters(this);
        }

        public override string ToString() {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append("OffsetCompensation = ").Append(OffsetCompensation);
            sb.Append(", ZeroCrossingDetection = ").Append(ZeroCrossingDetection);
            sb.Append(", EnableFallback = ").Append(EnableFallback);
            sb.Append(", FallbackValue = ").Append(FallbackValue);
            sb.Append(", FallbackDistance = ").Append(FallbackDistance);
            sb.Append(", FilterForcePosition = ").Append(FilterForcePosition);

            return sb.ToString();
        }
    }
}
