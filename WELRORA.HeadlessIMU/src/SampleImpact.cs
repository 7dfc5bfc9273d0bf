/*
 * Groups the impact measurements of one sample and keeps running statistics of peak force and
 * total energy over those marked UseInStatistics. The measurements are not stored in the sample
 * file. After sXmlRead deserializes the sample, ReadIndividualMeasurementFiles finds and reads
 * each measurement file for the sample number in the same directory. Each measurement goes through
 * Add, which updates both the statistics and the observable collection. Removing a counted
 * measurement rebuilds the statistics from the remaining ones.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using WELRORA.Lib;
using WELRORA.Statistics;
using WELRORA.UtilsManaged;

namespace WELRORA.HeadlessIMU
{
	[Serializable]
	public class SampleImpact : BaseSample
	{

		/// <summary>
		/// Public and not ignored, so these statistics are written with the sample XML.
		/// ReadIndividualMeasurementFiles resets them on load.
		/// </summary>
		public GeneralStatistics StatsForce
		{
			get;
			set;
		}
		public GeneralStatistics StatsEnergy
		{
			get;
			set;
		}
		/// <summary>
		/// Excluded from the sample XML. It is refilled from the individual measurement files.
		/// </summary>
		[XmlIgnore]
		public ObservableCollection<MeasurementImpact> Measurements { get; set; }

		public SampleImpact() : this(null)
		{
		}
		public SampleImpact(BaseMethod method) : base(method)
		{
			StatsForce = new GeneralStatistics();
			StatsEnergy = new GeneralStatistics();
			Measurements = new ObservableCollection<MeasurementImpact>();
		}

		/// <summary>
		/// Resets both statistics and re-adds every counted measurement. Remove relies on this
		/// because single values are not subtracted.
		/// </summary>
		public override void RebuildStatistics()
		{
			StatsForce.Initialize();
			StatsEnergy.Initialize();

			foreach (MeasurementImpact m in Measurements)
			{
				if (m.UseInStatistics)
				{
					StatsForce.AddAndRecalculate(m.PeakForce);
					StatsEnergy.AddAndRecalculate(m.TotalEnergy);
				}
			}
		}
		/// <summary>
		/// Statistics are updated before the measurement joins the collection, so a later
		/// RebuildStatistics counts it exactly once.
		/// </summary>
		public override void Add(BaseMeasurement m)
		{
			base.Add(m);
			var mImpact = m as MeasurementImpact;
			AddToStatistics(mImpact);

			Measurements.Add(mImpact);
		}
		public override void AddToStatistics(BaseMeasurement m)
		{
			AddToStatistics(m as MeasurementImpact);
		}
		/// <summary>
		/// Rebuilds only when the removed measurement was counted; otherwise the statistics are
		/// unchanged.
		/// </summary>
		public override void Remove(BaseMeasurement m)
		{
			var mImpact = m as MeasurementImpact;
			Measurements.Remove(mImpact);

			if (mImpact.UseInStatistics)
			{
				RebuildStatistics();
			}
		}
		/// <summary>
		/// Creates the statistics objects if they are missing, since deserialization can leave them
		/// null. Measurements that are null or not counted are ignored.
		/// </summary>
		void AddToStatistics(MeasurementImpact m)
		{
			if (m != null && m.UseInStatistics)
			{
				if (StatsForce == null)
					StatsForce = new GeneralStatistics();
				StatsForce.AddAndRecalculate(m.PeakForce);

				if (StatsEnergy == null)
					StatsEnergy = new GeneralStatistics();
				StatsEnergy.AddAndRecalculate(m.TotalEnergy);
			}
		}

		public override UserControl GetUserControlSample(Window parent, MachineParameters machineParameters)
		{
			return new UserControlSampleImpact(parent, this, machineParameters);
		}
		/// <summary>
		/// Returns silently without a path or directory. Statistics and the collection are cleared
		/// before re-adding, so repeated calls do not double count. A file that fails to load is
		/// traced and skipped.
		/// </summary>
		void ReadIndividualMeasurementFiles()
		{
			if (PathName == null)
				return;

			var directory = Path.GetDirectoryName(PathName);
			if (directory == null)
				return;

			var files = BaseMeasurement.GetFilenames(directory, MeasurementImpact.cPrefix, SampleNr);
			if (files != null)
			{
				if (StatsForce == null)
					StatsForce = new GeneralStatistics();
				else
					StatsForce.Initialize();

				if (StatsEnergy == null)
					StatsEnergy = new GeneralStatistics();
				else
					StatsEnergy.Initialize();

				if (Measurements == null)
					Measurements = new ObservableCollection<MeasurementImpact>();
				else
					Measurements.Clear();

				foreach (var file in files)
				{
					try
					{
						var m = MeasurementImpact.sXmlRead(file);

						if (m != null)
						{
							Add(m);
						}
					}
					catch (Exception exc)
					{
						Trace.WriteLine(Utils.DescribeException(exc));
					}
				}
			}
		}
		/// <summary>
		/// Builds new attribute overrides on every call. A null deserialization result is reported
		/// as WrongFormatException.
		/// </summary>
		public static SampleImpact sXmlRead(Window owner, string file)
		{
			var attrOverrides = new XmlAttributeOverrides();

			attrOverrides.Add(typeof(BaseSample),
				"Method",
				Utils.GetXmlAttributes(Factories.GetAllMethodTypes()));

			var s = XmlUtils.XmlRead<SampleImpact>(file, attrOverrides);

			if (s != null)
			{
				s.PathName = file;
        s.ReadIndividualMeasurementFiles();

        return s;
			}
			else
			{
				throw new WrongFormatException(string.Format("This sample file ('{0}') represents a different kind of measurement", file));
			}
		}
		/// <summary>
		/// Reads without an owner window.
		/// </summary>
		public override object XmlRead(string file)
		{
			return sXmlRead(null, file);
		}
		public override string ToString()
		{
			var sb = new StringBuilder();
			sb.Append(base.ToString());
			sb.AppendLine("StatsForce = " + StatsForce);
			sb.AppendLine("StatsEnergy = " + StatsEnergy);
			return sb.ToString();
		}
	}
}
