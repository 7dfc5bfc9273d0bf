/*
 * Stores an impact measurement: force samples are recorded alongside the position samples of the
 * velocity measurement. A post-measurement parameter object turns the force data into peak force
 * and pre-peak, post-peak and total energy. Files are read and written through one cached
 * XmlSerializer. After each read, sXmlRead fills in missing sampling frequencies and then calls
 * Update, which may convert an older parameter object and recompute the derived results. The class
 * can also load sibling files of the same sample, draw its results into a Grid, and export a
 * SpreadsheetML workbook.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Serialization;
using WELRORA.Dsp;
using WELRORA.Lib;
using WELRORA.UtilsManaged;

#endregion

namespace WELRORA.HeadlessIMU
{
  [Serializable]
  public class MeasurementImpact : MeasurementVelocity
  {
    [XmlIgnore]
    public const string cPrefix = "Impact";

    #region Properties

    /// <summary>
    /// Update wraps a non-null value in ImuPostMeasurementOptimizationParameters2 and then sets
    /// this field back to null.
    /// </summary>
    private ImuPostMeasurementOptimizationParameters	ImuPostMeasurementOptimizationParameters;

    /// <summary>
    /// Written under the element name PostMeasurementOptimizationParameters. When it is non-null,
    /// it drives CalculateDerivedResults, CalculateAndDraw, the summary rows and the force
    /// worksheet.
    /// </summary>
    [XmlElement("PostMeasurementOptimizationParameters")]
    public ImuPostMeasurementOptimizationParametersBase	ImuPostMeasurementOptimizationParametersBase { get; set; }

    /// <summary>
    /// A value of 0 read from a file is treated as missing. sXmlRead then sets it to
    /// SamplingFrequency / ImuDirectControl.c_ratioImpactForceSamples.
    /// </summary>
    public double	SamplingFrequencyForceSamples;
    public List<ImuForceResults> Forces { get; set; }

    public double	SpringForceRealized;
    public double	AngleRealized;

    private double _peakForce = 0;
    /// <summary>
    /// Raises PropertyChanged only when the value actually changes. The three energy properties
    /// below follow the same pattern.
    /// </summary>
    public double PeakForce
    {
      get { return _peakForce; }
      set { if (_peakForce != value) { _peakForce = value; OnPropertyChanged("PeakForce"); } }
    }

    private double _totalEnergy = 0;
    public double TotalEnergy
    {
      get { return _totalEnergy; }
      set { if (_totalEnergy != value) { _totalEnergy = value; OnPropertyChanged("TotalEnergy"); } }
    }

    private double _prePeakEnergy = 0;
    public double PrePeakEnergy
    {
      get { return _prePeakEnergy; }
      set { if (_prePeakEnergy != value) { _prePeakEnergy = value; OnPropertyChanged("PrePeakEnergy"); } }
    }

    private double _postPeakEnergy = 0;
    public double PostPeakEnergy
    {
      get { return _postPeakEnergy; }
      set { if (_postPeakEnergy != value) { _postPeakEnergy = value; OnPropertyChanged("PostPeakEnergy"); } }
    }

    /// <summary>
    /// Passed to Utils.XmlWrite by Save along with the serialized measurement.
    /// </summary>
    private string comment = "Measurement Results of WELRORA Impact Measurement";

    #endregion

    /// <summary>
    /// Prefix is used later by Write to suggest a file name. Forces starts as an empty list, so the
    /// static getters never see a null list on a new instance.
    /// </summary>
    public MeasurementImpact()
    {
      Prefix = cPrefix;
      Forces = new List<ImuForceResults>();
    }

	/// <summary>
	/// Copies the Force values in list order. An empty Forces list gives an empty array.
	/// </summary>
	public static double[] GetForceTimeData(MeasurementImpact measurement)
	{
		var forceData = measurement.Forces;
		var forceTimeData = new double[forceData.Count];

		for (int i = 0; i < forceData.Count; i++)
		{
			forceTimeData[i] = forceData[i].Force;
		}

		return forceTimeData;
	}

	/// <summary>
	/// Builds one point per force sample, with X = Position and Y = Force, and tracks the X range.
	/// On an empty list, minX stays double.MaxValue and maxX stays double.MinValue.
	/// </summary>
	public static System.Windows.Point[]  GetForcePositionData(MeasurementImpact measurement, out double minX, out double maxX)
	{
		minX = double.MaxValue;
		maxX = double.MinValue;

		var forceData = measurement.Forces;
		Point[] forcePositionData = new Point[forceData.Count];

		for (int i = 0; i < forceData.Count; i++)
		{
			forcePositionData[i].X = forceData[i].Position;
			forcePositionData[i].Y = forceData[i].Force;

			if (minX > forcePositionData[i].X)
				minX = forcePositionData[i].X;

			if (maxX < forcePositionData[i].X)
				maxX = forcePositionData[i].X;
		}
		return forcePositionData;
	}

	/// <summary>
	/// Integrates force over position with a left rectangle rule. Each step multiplies (force at i
	/// − offset) by the distance to sample i+1, which is why the result has indexLastValue −
	/// indexFirstValue points. For example, forces 10, 20, 30 N at 0, 0.1, 0.2 m with offset 0 and
	/// range 0..2 give points (0, 1.0) and (0.1, 3.0). With the peak at index 1, prePeakEnergy is
	/// 3.0 and postPeakEnergy is 0.
	/// </summary>
	public static Point[] GetEnergyPositionData(Point[] forcePosition, int indexFirstValue, int indexLastValue, double offset, double indexPeakForce, out double prePeakEnergy, out double postPeakEnergy)
	{
		prePeakEnergy = 0;
		// The loop reads forcePosition[i + 1] up to i = indexLastValue − 1, so indexLastValue must
		// be a valid index. If indexFirstValue is greater than indexLastValue, the negative array
		// size throws OverflowException.
		if (indexLastValue > (forcePosition.Length - 1))
			throw new ArgumentException();

		Point[] energyPositionData = new Point[indexLastValue - indexFirstValue];
		var cumulativeEnergy = 0.0;
		var maxCumulativeEnergy = double.MinValue;
		for (int i = indexFirstValue; i < indexLastValue; i++)
		{
			var positionStep = forcePosition[i + 1].X - forcePosition[i].X;
			var force = (forcePosition[i].Y - offset);
			var deltaEnergy = force * positionStep; // N * m

			cumulativeEnergy += deltaEnergy;

			energyPositionData[i - indexFirstValue].X = forcePosition[i].X;
			energyPositionData[i - indexFirstValue].Y = cumulativeEnergy;

			// indexPeakForce is a double compared with the int i, so only an exactly integral
			// value inside the range matches. If nothing matches, prePeakEnergy stays 0 and
			// postPeakEnergy equals the maximum cumulative energy.
			if (i == indexPeakForce)
				prePeakEnergy = cumulativeEnergy;
			if(maxCumulativeEnergy < cumulativeEnergy)
				maxCumulativeEnergy = cumulativeEnergy;
		}

		// Uses the highest cumulative value reached, not the final one. Any decrease after the
		// maximum therefore does not reduce postPeakEnergy.
		postPeakEnergy = maxCumulativeEnergy - prePeakEnergy;
		return energyPositionData;
	}

	/// <summary>
	/// Runs the base calculation first, then lets the parameter object compute the force results.
	/// TotalEnergy is always prePeakEnergy + postPeakEnergy. Without a parameter object, the four
	/// values keep whatever they held before.
	/// </summary>
	public override void CalculateDerivedResults()
	{
		base.CalculateDerivedResults();

		if (ImuPostMeasurementOptimizationParametersBase != null)
		{
			double peakForce;
			double prePeakEnergy;
			double postPeakEnergy;

			ImuPostMeasurementOptimizationParametersBase.Calculate(this, out peakForce, out prePeakEnergy, out postPeakEnergy);

			PeakForce = peakForce;
			PrePeakEnergy = prePeakEnergy;
			PostPeakEnergy = postPeakEnergy;
			TotalEnergy = prePeakEnergy + postPeakEnergy;
		}
	} // CalculateDerivedResults // void

	/// <summary>
	/// Replaces both lists by reference. PeakForce and the energies are not recomputed here.
	/// </summary>
	public void AddMeasurementResults(List<ImuPositionDetails> positionSamples, List<ImuForceResults> forceSamples)
	{
		Positions = positionSamples;
		Forces = forceSamples;
	}

	public override UserControl GetUserControlMeasurement(Window ownerWindow)
	{
		return new UserControlMeasurementImpact(this);
	}

  /// <summary>
  /// When Positions is null or empty, shows a message and returns null, so callers must handle a
  /// null window.
  /// </summary>
  public override Window GetResultWindow(Window owner, MachineParameters machineParameters)
  {
    if (Positions != null && Positions.Count > 0)
      return new WindowMeasurementImpact2(owner, this, machineParameters);

    Utils.MessageBoxShow(owner, "file contains no meaningful data", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK);
    return null;
  }

  /// <summary>
  /// PathName is overwritten with a newly suggested name in the directory before Save writes to it.
  /// </summary>
  public override void Write(string directory)
	{
		// If the directory does not exist, create it.
		if (!Directory.Exists(directory))
		{
			Directory.CreateDirectory(directory);
		}

		PathName = SuggestFilename(directory, Prefix);
		Save();
	}

	public override void Save()
	{
		var s = GetXmlSerializer();
		Utils.XmlWrite(s, PathName, this, comment);
	}

	/// <summary>
	/// Built on first use and cached in the static field. The overrides register every known method
	/// type for BaseMeasurement.Method, so those concrete types can be written and read back. The
	/// framework does not cache serializers built with overrides, so caching here avoids rebuilding
	/// one on every call.
	/// </summary>
	private static XmlSerializer GetXmlSerializer()
	{
		if (_xmlSerializer == null)
		{
			var attrOverrides = new XmlAttributeOverrides();

			attrOverrides.Add(typeof(BaseMeasurement),
				"Method",
				Utils.GetXmlAttributes(Factories.GetAllMethodTypes()));

			_xmlSerializer = new XmlSerializer(typeof(MeasurementImpact), attrOverrides);
		}
		return (_xmlSerializer);
	}
	private static XmlSerializer _xmlSerializer;

	/// <summary>
	/// After the base update, ensures a parameter object exists. A legacy object is converted,
	/// cleared, and the results are recomputed from it. Otherwise defaults are installed (no
	/// filter, no offset compensation, no window detection, fallback disabled with value 5.0), and
	/// these defaults do not trigger CalculateDerivedResults.
	/// </summary>
	public override void Update()
	{
		base.Update();
		// Set default values if files already exist (e.g. 'FilterForcePosition')

		if (ImuPostMeasurementOptimizationParametersBase == null)
		{
			if (ImuPostMeasurementOptimizationParameters != null)
			{
				ImuPostMeasurementOptimizationParametersBase =
				new ImuPostMeasurementOptimizationParameters2(ImuPostMeasurementOptimizationParameters);

				ImuPostMeasurementOptimizationParameters = null;
				CalculateDerivedResults();
			}
			else
				ImuPostMeasurementOptimizationParametersBase = new ImuPostMeasurementOptimizationParameters2()
				{
					FilterForcePosition = new NoFilter(),
					OffsetCompensation = false,
					DetectImpactWindow = false,
					EnableFallback = false,
					FallbackValue = 5.0
				};
		}
	}
	/// <summary>
	/// Setting XmlResolver to null stops the reader from resolving external resources while
	/// deserializing. The sampling frequencies are filled in before Update runs, so any
	/// recalculation it triggers sees nonzero rates.
	/// </summary>
	public static MeasurementImpact sXmlRead(string file)
	{
		var s = GetXmlSerializer();

		using (var reader = new XmlTextReader(file))
		{
			reader.XmlResolver = null;
			var m = (MeasurementImpact)s.Deserialize(reader);

			if (m != null)
			{
				m.PathName = file;

				if (m.SamplingFrequencyPositionSamples == 0)
					m.SamplingFrequencyPositionSamples = m.SamplingFrequency;
				if (m.SamplingFrequencyForceSamples == 0)
					m.SamplingFrequencyForceSamples = m.SamplingFrequency / ImuDirectControl.c_ratioImpactForceSamples;

				m.Update();
			}
			return m;
		}
	}
	public override object XmlRead(string file)
	{
		return sXmlRead(file);
	}

	/// <summary>
	/// Accepts only 52-character names that start with "impact_", compared case-insensitively.
	/// Characters 22 to 47 are replaced with the '?' wildcard, so Directory.GetFiles matches files
	/// that differ only in that stretch. Any other name is traced and gives null.
	/// </summary>
	public static List<MeasurementImpact> LoadAllFilesWithSameSample(string originallySelectedFile)
	{
		var prefix = "impact_";
		var filenameWithoutDirectory = Path.GetFileName(originallySelectedFile);
		if (filenameWithoutDirectory.ToLowerInvariant().StartsWith(prefix, StringComparison.Ordinal))
		{
			if (filenameWithoutDirectory.Length == 52)
			{
				// impact_000000001_yyyy-mm-dd_hh-mm-ss_000 Filenames contain three different numbers!
				// ie. set x from position 22 to position 48 to '?'
				var sampleArray = filenameWithoutDirectory.ToCharArray();
				for (int i = 22; i < 48; i++)
					sampleArray[i] = '?';
				var searchPattern = new string(sampleArray);

				var directory = Path.GetDirectoryName(originallySelectedFile);
				return LoadDataFromXmlFiles(originallySelectedFile, directory, searchPattern);
			}
			Trace.WriteLine(string.Format("{0}: Length of filename ({1}) shorter as expected ({2})",
				filenameWithoutDirectory, filenameWithoutDirectory.Length, 52));
		}
		else
		{
			Trace.WriteLine(string.Format("{0}: Wrong signature. Should start with '{1}'", filenameWithoutDirectory, prefix));
		}
		return null;
	}
	/// <summary>
	/// The selected file is skipped by exact string comparison. A file that fails to read is passed
	/// to Utils.HandleException and left out. The result is null when no file matches, and it can
	/// be empty when only the selected file matches.
	/// </summary>
	private static List<MeasurementImpact> LoadDataFromXmlFiles(string originallySelectedFile, string dir, string searchpattern)
	{
		Trace.WriteLine(String.Format("{0}('{1}', '{2}')", MethodBase.GetCurrentMethod().Name, dir, searchpattern));

		var files = Directory.GetFiles(dir, searchpattern);
		if (files != null && files.Length > 0)
		{
			var allMeasurements = new List<MeasurementImpact>();
			foreach (string file in files)
			{
				if (file == originallySelectedFile)
					continue;

				try
				{
					MeasurementImpact m = sXmlRead(file);
					allMeasurements.Add(m);
				}
				catch (Exception exc)
				{
          Utils.HandleException(exc);
				}
			}
			return allMeasurements;
		}
		Trace.WriteLine(string.Format("No files with searchpattern '{0}' found in '{1}'", searchpattern, dir));
		return null;
	}
	/// <summary>
	/// row is passed by reference so each parameter object places its output below the previous
	/// one. `&amp;` evaluates both operands, which has no side effects here.
	/// </summary>
	public void CalculateAndDraw(Grid placeHolder, ref int row, bool showAllSteps, bool showImpact, bool showVelocity)
	{
		if (showImpact & (ImuPostMeasurementOptimizationParametersBase != null))
    {
      ImuPostMeasurementOptimizationParametersBase.CalculateAndDraw(placeHolder, ref row, showAllSteps, this);
    }

		if (showVelocity && ImuPostMeasurementOptimizationParametersVelocity != null)
			ImuPostMeasurementOptimizationParametersVelocity.CalculateAndDraw(placeHolder, ref row, showAllSteps, this);
	}

  /// <summary>
  /// The whole workbook is generated before StreamWriter opens the file, so an exception during
  /// generation leaves an existing file untouched.
  /// </summary>
  public override void SaveAsSpreadSheet(string fileName)
  {
    var contents = generateSpreadsheet();
    using (TextWriter tw = new StreamWriter(fileName))
    {
      tw.Write(contents);
    }
  }

	/// <summary>
	/// Parts are appended in a fixed order: header, styles, worksheet options, worksheets, and
	/// finally the closing Workbook tag.
	/// </summary>
	private string generateSpreadsheet()
	{
		StringBuilder sb = new StringBuilder();

		sb.Append(GenericExcelExport.ExcelHeader);
		sb.Append(GenericExcelExport.ExcelStyles);
		sb.Append(GenericExcelExport.ExcelWorksheetOptions);
		sb.Append(AppendWorksheets());

		sb.Append("</Workbook>\n");
		return sb.ToString();
	}

	/// <summary>
	/// Rows are written in a fixed order. Each parameter block below keeps a constant row count, so
	/// the following rows stay in the same position whichever parameter type is present. StartTime
	/// ticks are divided by 10,000,000, the number of ticks per second, so 10,000,000 ticks export
	/// as 1.0.
	/// </summary>
	string ExportWorksheetSummary()
	{
		StringBuilder sb = new StringBuilder();
		sb.AppendLine("<Worksheet ss:Name=\"Summary\">");
		sb.AppendLine("  <Table>");
		sb.AppendLine("    <Column ss:Width=\"207\"/>");

		sb.AppendLine(GenericExcelExport.string_data_pair(2, "SampleNr", SampleNr));
		sb.AppendLine(GenericExcelExport.string_data_pair("MeasurementNr", MeasurementNr));
		sb.AppendLine(GenericExcelExport.string_data_pair("StartTime", StartTime.Ticks / (1000.0 * 10000.0)));
		sb.AppendLine(GenericExcelExport.data("Remark", Remark));
		sb.AppendLine(GenericExcelExport.data("Tester", InfoTester));
		sb.AppendLine(GenericExcelExport.data("User", User));
		sb.AppendLine(GenericExcelExport.string_data_pair("SamplingFrequencyPositionSamples", SamplingFrequencyPositionSamples));

		// The velocity overload writes one row, or a single empty row when there are no velocity
		// parameters.
		sb.AppendLine(data(ImuPostMeasurementOptimizationParametersVelocity));

		sb.AppendLine(GenericExcelExport.string_data_pair("SamplingFrequencyForceSamples", SamplingFrequencyForceSamples));

		// The static type is the base parameter type, so this overload picks the output format
		// from the runtime type.
		sb.AppendLine(data(ImuPostMeasurementOptimizationParametersBase));

		sb.AppendLine(GenericExcelExport.string_data_pair("PrePeakEnergy [J]", PrePeakEnergy));
		sb.AppendLine(GenericExcelExport.string_data_pair("PostPeakEnergy [J]", PostPeakEnergy));
		sb.AppendLine(GenericExcelExport.string_data_pair("TotalEnergy [J]", TotalEnergy));
		sb.AppendLine(GenericExcelExport.string_data_pair("PeakForce [N]", PeakForce));

		sb.AppendLine("  </Table>");
		sb.AppendLine("</Worksheet>");
		sb.AppendLine("");
		return sb.ToString();
	}

	/// <summary>
	/// The time column is i / samplingFrequencyPositionSamples; for example, sample 250 at 1000 Hz
	/// gives 0.25 s. The row count follows velocitySamples, so positionSamples must be at least as
	/// long.
	/// </summary>
	static string ExportWorksheetPositionData(double samplingFrequencyPositionSamples, double[] positionSamples, double[] velocitySamples)
	{
		StringBuilder sb = new StringBuilder();
		sb.AppendLine("<Worksheet ss:Name=\"Position Data\">");
		sb.AppendLine("  <Table>");
		sb.AppendLine(GenericExcelExport.header(new string[] { "Time[s]", "Position [m]", "Velocity [m/s]" }));

		for (int i = 0; i < velocitySamples.Length; i++)
		{
			double time = (i / samplingFrequencyPositionSamples);

			sb.AppendLine(GenericExcelExport.data(new double[] { time, positionSamples[i], velocitySamples[i] }));
		}

		sb.AppendLine("  </Table>");
		sb.AppendLine("</Worksheet>");
		sb.AppendLine("");
		return sb.ToString();
	}

	/// <summary>
	/// Rows pair forcePositionData[i] with energyPositionData[i] for every energy point, so the
	/// force array must be at least as long. A null or empty energy array omits this worksheet
	/// entirely.
	/// </summary>
	private static string ExportWorksheetForceData(Point[] forcePositionData, Point[] energyPositionData)
	{
		if (energyPositionData == null || energyPositionData.Length == 0)
			return "";

		StringBuilder sb = new StringBuilder();
		sb.AppendLine("<Worksheet ss:Name=\"Force Data\">");
		sb.AppendLine("  <Table>");

		sb.AppendLine(GenericExcelExport.header(new string[] { "Position [m]", "Force [N]", "Cumulative Energy [J]" }));

		for (int i = 0; i < energyPositionData.Length; i++)
		{
			sb.AppendLine(GenericExcelExport.data(new double[] { forcePositionData[i].X, forcePositionData[i].Y, energyPositionData[i].Y }));
		}
		sb.AppendLine("  </Table>");
		sb.AppendLine("</Worksheet>");
		sb.AppendLine("");
		return sb.ToString();
	}

	/// <summary>
	/// The summary sheet is always written. The position sheet is written only with velocity
	/// parameters, and the force sheet only with force parameters.
	/// </summary>
	private string AppendWorksheets()
	{
		var sb = new StringBuilder();

		// An export error is traced and passed on, so no incomplete workbook is written.
		try
		{
			sb.Append(ExportWorksheetSummary());

			if (ImuPostMeasurementOptimizationParametersVelocity != null)
			{
				var velocityParameters = ImuPostMeasurementOptimizationParametersVelocity;
				var velocitySamples = velocityParameters.GetVelocitySamples(this);
				var positionSamples = velocityParameters.GetPositionSamples(this);

				sb.Append(ExportWorksheetPositionData(SamplingFrequencyPositionSamples, positionSamples, velocitySamples));
			}
			if (ImuPostMeasurementOptimizationParametersBase != null)
			{
				var forceParameters = ImuPostMeasurementOptimizationParametersBase;
				var forcePositionData = forceParameters.GetForcePositionData(this);
				var energyPositionData = forceParameters.GetEnergyPositionData(this);

				sb.Append(ExportWorksheetForceData(forcePositionData, energyPositionData));
			}
		}
		catch (Exception exc)
		{
			Trace.WriteLine(Utils.DescribeException(exc));
			throw;
		}

		return (sb.ToString());
	}

	static string data(ImuPostMeasurementOptimizationParametersVelocity pars)
	{
		if (pars != null)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine(GenericExcelExport.data("FilterVelocityPosition", pars.FilterVelocityPosition.ToString()));
			return sb.ToString();
		}

		return "<Row/>";
	}
	/// <summary>
	/// Emits three value rows, two empty rows and the filter row: six lines, matching the legacy
	/// and null cases.
	/// </summary>
	static string data(ImuPostMeasurementOptimizationParameters2 pars)
	{
		if (pars != null)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine(GenericExcelExport.string_data_pair("OffsetCompensation", pars.OffsetCompensation));
			sb.AppendLine(GenericExcelExport.string_data_pair("EnableFallback", pars.EnableFallback));
			sb.AppendLine(GenericExcelExport.string_data_pair("FallbackValue", pars.FallbackValue));
			for (int i = 0; i < 2; i++)
			{
				sb.AppendLine("<Row/>");
			}
			sb.AppendLine(GenericExcelExport.data("FilterForcePosition", pars.FilterForcePosition.ToString()));
			return sb.ToString();
		}
		else
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < 6; i++)
			{
				sb.AppendLine("<Row/>");
			}
			return sb.ToString();
		}
	}
	/// <summary>
	/// The legacy parameters also fill exactly six rows, so the summary layout does not shift.
	/// </summary>
	static string data(ImuPostMeasurementOptimizationParameters pars)
	{
		if (pars != null)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine(GenericExcelExport.string_data_pair("OffsetCompensation", pars.OffsetCompensation));
			sb.AppendLine(GenericExcelExport.string_data_pair("ZeroCrossingDetection", pars.ZeroCrossingDetection));
			sb.AppendLine(GenericExcelExport.string_data_pair("EnableFallback", pars.EnableFallback));
			sb.AppendLine(GenericExcelExport.string_data_pair("FallbackValue", pars.FallbackValue));
			sb.AppendLine(GenericExcelExport.string_data_pair("FallbackDistance", pars.FallbackDistance));
			sb.AppendLine(GenericExcelExport.data("FilterForcePosition", pars.FilterForcePosition.ToString()));
			return sb.ToString();
		}
		else
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < 6; i++)
			{
				sb.AppendLine("<Row/>");
			}
			return sb.ToString();
		}
	}
	/// <summary>
	/// Tries ImuPostMeasurementOptimizationParameters2 first, then the legacy type. Any other type,
	/// or null, gives six empty rows.
	/// </summary>
	static string data(ImuPostMeasurementOptimizationParametersBase pars)
	{
		if (pars != null)
		{
			StringBuilder sb = new StringBuilder();

			var ipmop2 = pars as ImuPostMeasurementOptimizationParameters2;
			if (ipmop2 != null)
				sb.AppendLine(data(ipmop2));
			else
			{
				var ipmop = pars as ImuPostMeasurementOptimizationParameters;
				if (ipmop != null)
					sb.AppendLine(data(ipmop));
				else
				{
					for (int i = 0; i < 6; i++)
					{
						sb.AppendLine("<Row/>");
					}
				}
			}
			return sb.ToString();
		}
		else
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < 6; i++)
			{
				sb.AppendLine("<Row/>");
			}
			return sb.ToString();
		}
	}

	}
}
