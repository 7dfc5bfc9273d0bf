/*
 * Holds a velocity measurement as a list of position samples plus derived speed results, and
 * persists it as XML. Write picks a file name and calls Save, which serializes through a lazily
 * built serializer shared by all instances. XmlRead deserializes the same way, fills a missing
 * position sampling frequency, and calls Update so optimizer settings always exist. Velocities
 * come from forward differences of consecutive positions, and CalculateDerivedResults delegates to
 * the optimizer settings to fill the speed properties.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Serialization;
using WELRORA.Dsp;
using WELRORA.Lib;
using WELRORA.Statistics;
using WELRORA.UtilsManaged;

namespace WELRORA.HeadlessIMU {
    [Serializable()]
    public class MeasurementVelocity : BaseMeasurement {
        /// <summary>
        /// Passed to Utils.XmlWrite together with the object on each save.
        /// </summary>
        private string comment = "Measurement Results of WELRORA Velocity Measurement";

        /// <summary>
        /// Created on first use by GetXmlSerializer and reused afterwards by every instance.
        /// </summary>
        private static XmlSerializer _xmlSerializer;

        public double SamplingFrequency { get; set; }
        public double SamplingFrequencyPositionSamples { get; set; }
        public List<ImuPositionDetails> Positions { get; set; }

        //
        // Max Speed
        public double MaxSpeed { get; set; }
        public double MaxSpeedPosition { get; set; }

        //
        // Speed at Min Position
        public double SpeedAtMinPosition { get; set; }
        public double MinPosition { get; set; }
        /// <summary>
        /// Excluded from XML, so it is never restored by XmlRead.
        /// </summary>
        [XmlIgnore]
        public double maxPosition;

        //
        // Optmizer-settings
        public ImuPostMeasurementOptimizationParametersVelocity ImuPostMeasurementOptimizationParametersVelocity { get; set; }


        public MeasurementVelocity() {
            Prefix    = "Velocity";
            Positions = new List<ImuPositionDetails>();
        }

        public override UserControl GetUserControlMeasurement(Window ownerWindow) {
            return null;
        }

        /// <summary>
        /// Opens a result window only when positions exist. Otherwise it shows a message box and
        /// returns null, which callers must handle.
        /// </summary>
        public override Window GetResultWindow(Window owner, MachineParameters machineParameters) {
            if (Positions != null && Positions.Count > 0) {
                return new WindowMeasurementVelocity(owner, this);
            }
            Utils.MessageBoxShow(owner, "file contains no meaningful data",
                              MessageBoxButton.OK, MessageBoxImage.Exclamation,
                              MessageBoxResult.OK);
            return null;
        }

        /// <summary>
        /// The directory is created if needed before SuggestFilename builds PathName from Prefix,
        /// which Save then writes to.
        /// </summary>
        public override void Write(string directory) {
            if (!Directory.Exists(directory)) {
                Directory.CreateDirectory(directory);
            }
            PathName = SuggestFilename(directory, Prefix);
            Save();
        }

        public override void Save() {
            XmlSerializer xmlSerializer = GetXmlSerializer();
            Utils.XmlWrite(xmlSerializer, PathName, this, comment);
        }

        private static XmlSerializer GetXmlSerializer() {
            if (_xmlSerializer == null) {
                XmlAttributeOverrides xmlAttributeOverrides = new XmlAttributeOverrides();
                // The Method member of BaseMeasurement is mapped with attributes built from every
                // type from Factories.GetAllMethodTypes, so any of those types can be serialized
                // and read back.
                xmlAttributeOverrides.Add(typeof(BaseMeasurement), "Method", Utils.GetXmlAttributes(Factories.GetAllMethodTypes()));
                _xmlSerializer = new XmlSerializer(typeof(MeasurementVelocity), xmlAttributeOverrides);
            }
            return _xmlSerializer;
        }

        /// <summary>
        /// Gives files without optimizer settings a default instance using NoFilter, so later calls
        /// can rely on it being non-null.
        /// </summary>
        public override void Update() {
            if (ImuPostMeasurementOptimizationParametersVelocity == null) {
                ImuPostMeasurementOptimizationParametersVelocity = new ImuPostMeasurementOptimizationParametersVelocity() { FilterVelocityPosition = new NoFilter() };
            }
        }

        public override object XmlRead(string file) {
            XmlSerializer xmlSerializer = GetXmlSerializer();
            using (XmlTextReader reader = new XmlTextReader(file)) {
                // A null resolver stops the reader from loading external resources referenced by
                // the file.
                reader.XmlResolver = null;
                MeasurementVelocity measurementVelocity = (MeasurementVelocity)xmlSerializer.Deserialize(reader);
                measurementVelocity.PathName = file;
                // A file lacking this value deserializes it as 0.0, and the general
                // SamplingFrequency is used instead.
                if (measurementVelocity.SamplingFrequencyPositionSamples == 0.0) {
                    measurementVelocity.SamplingFrequencyPositionSamples = measurementVelocity.SamplingFrequency;
                }
                measurementVelocity.Update();

                return measurementVelocity;
            }
        }

        public static double[] GetPositionTimeData(MeasurementVelocity measurement) {
            List<ImuPositionDetails> positions = measurement.Positions;
            double[] arrPositions = new double[positions.Count];
            for (int i = 0; i < positions.Count; i++) {
                arrPositions[i] = positions[i].Position;
            }
            return arrPositions;
        }

        /// <summary>
        /// Forward difference times the position sampling frequency. Positions 0 and 2e-6 at 10000
        /// Hz give (2e-6 - 0) * 10000 = 0.02. The result has one element fewer than Positions, and
        /// an empty list gives a size of -1, which throws.
        /// </summary>
        public static double[] GetVelocityTimeData(MeasurementVelocity measurement) {
            double samplingFrequency      = measurement.SamplingFrequencyPositionSamples;
            List<ImuPositionDetails> positions = measurement.Positions;
            double[] velocities = new double[positions.Count - 1];
            for (int i = 0; i < positions.Count - 1; i++) {
                velocities[i] = (positions[i + 1].Position - positions[i].Position) * samplingFrequency;
            }

            return velocities;
        }

        /// <summary>
        /// If no optimizer settings are present, the previous speed and position values remain
        /// unchanged.
        /// </summary>
        public virtual void CalculateDerivedResults() {
            if (ImuPostMeasurementOptimizationParametersVelocity != null) {
                double maxSpeed, maxSpeedPosition, speedAtMinPosition, minPosition;
                ImuPostMeasurementOptimizationParametersVelocity.Calculate(this, out maxSpeed, out maxSpeedPosition, out speedAtMinPosition, out minPosition);
                MaxSpeed = maxSpeed;
                MaxSpeedPosition = maxSpeedPosition;
                SpeedAtMinPosition = speedAtMinPosition;
                MinPosition = minPosition;
            }
        }

        /// <summary>
        /// Estimates the dominant frequency of the Sin values from the largest FFT bin in the lower
        /// half of the spectrum, converted as fs * index / N. With N = 1024, fs = 10000 and peak
        /// bin 20, this gives 195.3125 Hz. Index keeps its start value spectrum.Length when no bin
        /// is searched or none exceeds Double.MinValue, for example when the spectrum has fewer
        /// than two entries, and that case throws.
        /// </summary>
        private double GetFrequencyOfSinus<T>(List<T> positionDetails) where T : ImuPositionDetails {
            double[] sinValues = new double[positionDetails.Count];

            for (int i = 0; i < sinValues.Length; i++) {
                sinValues[i] = positionDetails[i].Sin;
            }
            
            double[] spectrum = Spectrum.FFT(sinValues);
            double maxValue   = Double.MinValue;
            int    index      = spectrum.Length;
            for (int i = 0; i < spectrum.Length/2; i++) {
                if (maxValue < spectrum[i]) {
                    maxValue = spectrum[i];
                    index    = i;
                }
            }
            if (index != spectrum.Length) {
                Trace.WriteLine(String.Format("iMax = {0}", index));
                return SamplingFrequencyPositionSamples * index / spectrum.Length;
            }
            throw new ApplicationException("Cannot determine the position signal's frequency");            
        }
    }
}
