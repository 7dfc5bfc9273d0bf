/*
 * Keeps a sample's impact-fatigue measurements and a statistic over their impacts-until-break
 * counts. Measurements enter through Add, which also adds counted ones to the statistic one value
 * at a time. Remove rebuilds the statistic from scratch, but only when the removed measurement had
 * been counted. Loading goes through sXmlRead: it deserializes the sample file, records its path,
 * then reads the individual measurement files from the same directory. Before re-adding those
 * through Add, it resets both the statistic and the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using WELRORA.Lib;
using WELRORA.Statistics;
using WELRORA.UtilsManaged;

namespace WELRORA.HeadlessIMU
{
    [Serializable]
    public class SampleImpactFatigue : BaseSample
    {
        /// <summary>
        /// Built only from measurements whose UseInStatistics is set. It is saved with the sample,
        /// but re-initialized on load whenever individual measurement files are found.
        /// </summary>
        public GeneralStatistics StatsNrOfImpactsUntilBreak { get; set; }

        /// <summary>
        /// Not serialized with the sample; ReadIndividualMeasurementFiles refills it from the
        /// separate measurement files.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public ObservableCollection<MeasurementImpactFatigue> Measurements { get; set; }

        /// <summary>
        /// XmlSerializer needs a parameterless constructor; this one passes a null method to the
        /// main constructor.
        /// </summary>
        public SampleImpactFatigue()
            : this(null)
        {
        }

        public SampleImpactFatigue(MethodImpactFatigue method)
            : base(method)
        {
            StatsNrOfImpactsUntilBreak = new GeneralStatistics();
            Measurements = new ObservableCollection<MeasurementImpactFatigue>();
        }

        /// <summary>
        /// Re-initializes the statistic and re-adds every counted measurement, because the
        /// statistic is only ever changed by adding values. Remove and the control's uncheck
        /// handler rely on it to drop a value.
        /// </summary>
        public override void RebuildStatistics()
        {
            this.StatsNrOfImpactsUntilBreak.Initialize();
            foreach (MeasurementImpactFatigue m in Measurements)
            {
                if (m.UseInStatistics) this.StatsNrOfImpactsUntilBreak.AddAndRecalculate(m.NrOfImpactsUntilBreak);
            }
        }

        /// <summary>
        /// base.Add runs first, then the cast result goes both to the statistic and to the
        /// observable list shown in the control.
        /// </summary>
        public override void Add(BaseMeasurement m)
        {
            base.Add(m);
            MeasurementImpactFatigue mImpactFatigue = m as MeasurementImpactFatigue;
            AddToStatistics(mImpactFatigue);
            Measurements.Add(mImpactFatigue);
        }

        /// <summary>
        /// Routes the base-typed call to the private overload; the cast yields null for another
        /// measurement type, and the overload ignores null.
        /// </summary>
        public override void AddToStatistics(BaseMeasurement m)
        {
            AddToStatistics(m as MeasurementImpactFatigue);
        }
        /// <summary>
        /// Remnoves measurement and reduilds statistics, if measurement was used in statistics
        /// </summary>
        /// <param name="m"></param>
        public override void Remove(BaseMeasurement m)
        {
            MeasurementImpactFatigue mImpactFatigue = m as MeasurementImpactFatigue;
            Measurements.Remove(mImpactFatigue);
            // A measurement that never contributed leaves the statistic unchanged, so the rebuild
            // is skipped.
            if (mImpactFatigue.UseInStatistics)
            {
                RebuildStatistics();
            }
        }
        

        #region private functions

        /// <summary>
        /// Adds a single value; null and unchecked measurements are skipped. If the statistic
        /// object was set to null, a fresh one is created first.
        /// </summary>
        private void AddToStatistics(MeasurementImpactFatigue m)
        {
            if (m != null && m.UseInStatistics)
            {
                if (StatsNrOfImpactsUntilBreak == null) StatsNrOfImpactsUntilBreak = new GeneralStatistics();
                //add current measurement values to statistics
                StatsNrOfImpactsUntilBreak.AddAndRecalculate(m.NrOfImpactsUntilBreak);
            }
        }
        #endregion

        public override UserControl GetUserControlSample(Window parent, MachineParameters machineParameters)
        {
            return new UserControlSampleImpactFatigue(parent, this, machineParameters);
        }

        private void ReadIndividualMeasurementFiles()
        {
            // The directory is derived from the sample's file path, so nothing is read until
            // PathName is set (sXmlRead sets it before calling this).
            if (this.PathName == null) return;
            string dir = Path.GetDirectoryName(this.PathName);
            if (dir == null) return;
			
			// this should only include the generic impacts fatigue files
			// but not __SampleImpactFatigue or xxxImpacFatigue...
            string[] filenames = MeasurementImpactFatigue.GetFilenames(dir, MeasurementImpactFatigue.cPrefix, SampleNr);
            // A null file list leaves the existing statistic and measurements untouched; only a
            // non-null list triggers the reset.
            if (filenames != null)
            {
                //initialize statistics
                if (StatsNrOfImpactsUntilBreak == null)
                    StatsNrOfImpactsUntilBreak = new GeneralStatistics();
                else
                    StatsNrOfImpactsUntilBreak.Initialize();

                if (Measurements == null)
                    Measurements = new ObservableCollection<MeasurementImpactFatigue>();
                else
                    Measurements.Clear();
                

                MeasurementImpactFatigue m;

                foreach (string filename in filenames)
                {
                    // Each file is read on its own, so a file that throws is traced and skipped
                    // and the remaining files still load.
                    try
                    {
                        m = MeasurementImpactFatigue.sXmlRead(filename);
                        if (m != null)
                        {
                            //all individual measurements are identified with the same sampleNr
                            Add(m);
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(Utils.DescribeException(e));
                    }
                }
            }
            
        }

        
        //static XML methods	
        public static SampleImpactFatigue sXmlRead(string file)
        {
            // The override makes the inherited Method property deserialize as MethodImpactFatigue
            // rather than the base method type.
            System.Xml.Serialization.XmlAttributeOverrides xOver = new System.Xml.Serialization.XmlAttributeOverrides();
            xOver.Add(typeof(BaseSample), "Method", Utils.GetXmlAttributes(typeof(MethodImpactFatigue)));


            SampleImpactFatigue data = XmlUtils.XmlRead<SampleImpactFatigue>(file, xOver);

            // A null result is treated as a file of another sample kind and turned into
            // WrongFormatException.
            if (data != null)
            {
                data.PathName = file;	// save the file name in the deserialized class for eventual reserialization
                // Must follow the PathName assignment, since the measurement files are looked up
                // next to that path.
                data.ReadIndividualMeasurementFiles();
                return data;
            }
            else
            {
                throw new WrongFormatException(string.Format("This sample file ('{0}') represents a different kind of measurement", file));
            }
        }

        //non-static XML method of the base class	
        public override object XmlRead(string file)
        {
            // Returns a newly read object; this instance is not filled in.
            return SampleImpactFatigue.sXmlRead(file);
        }

		/// <summary>
		/// Adds the statistic's text as one line after the base description.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(base.ToString());
			sb.AppendLine("StatsNrOfImpactsUntilBreak = " + StatsNrOfImpactsUntilBreak);
			
			return sb.ToString();
		}
    }
}
