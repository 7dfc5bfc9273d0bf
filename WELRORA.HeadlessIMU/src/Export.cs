/*
 * Defines the export choices offered for a window. Each choice holds a Name and overrides Export,
 * which gets the parent window. The bitmap choice asks for a file name, captures the target
 * visual, saves the image and opens the file. The spreadsheet choice writes the measurement to the
 * chosen file and opens it. The clipboard choice only shows a message box.
 */
using System.IO;
using System.Windows;
using System.Diagnostics;
using Microsoft.Win32;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

using WELRORA.UtilsManaged;
using WELRORA.ResultCodes;

namespace WELRORA.HeadlessIMU
{
	#region ExportPossibility
	
#pragma warning disable 169

	/// <summary>
	/// Common base for the export choices. Each subclass constructor sets Name, and Export gets the
	/// window to act on.
	/// </summary>
	abstract class ExportPossibility
	{
		public abstract void Export(Window parent);

		public string Name { get; set; }
	}

	class ExportGraphsToBitmap : ExportPossibility
	{
		private Visual target;
		private string initialdir;
		private string pathname;
		public ExportGraphsToBitmap(string name, Visual target, string initialdir, string pathname)
		{
			Name = name;
			this.target = target;
			this.initialdir = initialdir;
			this.pathname = pathname;
		}
		public override void Export(Window parent)
		{
			Trace.WriteLine(GetType().Name + ".Export");

			SaveFileDialog dlg = new SaveFileDialog();

			dlg.Filter = Utils.ImageFileFilterChooseSave;
				
			dlg.FilterIndex = 0;
			dlg.InitialDirectory = initialdir;
			// Only the bare file name from pathname is suggested, with its directory and extension
			// dropped. The starting folder comes from initialdir instead.
			dlg.FileName = Path.GetFileNameWithoutExtension(pathname);
			// ShowDialog returns a nullable bool, and null is treated like cancel. Nothing is
			// captured, written or opened unless the user confirmed.
			if ((dlg.ShowDialog() ?? false) == true)
			{
				BitmapSource source = Utils.CaptureScreen(target,true);
				Utils.SaveBitmapSource(dlg.FileName, source, 100);
				Utils.LaunchUrl(dlg.FileName,true);
			}
		}
	}
	class ExportMeasurementToClipboard: ExportPossibility
	{
		private MeasurementImpact measurement;
		private string initialdir;
		private string pathname;
		public ExportMeasurementToClipboard(string name, MeasurementImpact measurement, string initialdir, string pathname)
		{
			Name = name;
			this.measurement = measurement;
			this.initialdir = initialdir;
			this.pathname = pathname;
		}
		public override void Export(Window parent)
		{
			Trace.WriteLine(GetType().Name + ".Export");
			Utils.MessageBoxShow(parent, "Export to clipboard not yet implemented", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
		}
	}
	class ExportMeasurementToSpreadsheetAsXmlFile : ExportPossibility
	{
		private MeasurementImpact measurement;
		private string initialdir;
		private string pathname;
		public ExportMeasurementToSpreadsheetAsXmlFile(string name, MeasurementImpact measurement, string initialdir, string pathname)
		{
			Name = name;
			this.measurement = measurement;
			this.initialdir = initialdir;
			this.pathname = pathname;
		}
		public override void Export(Window parent)
		{
			SaveFileDialog dlg = new SaveFileDialog();
			dlg.Filter = "XLS Files(*.xls)|*.xls";
			dlg.InitialDirectory = initialdir;
			dlg.FileName = Path.GetFileNameWithoutExtension(pathname);
			if ((dlg.ShowDialog() ?? false) == true)
			{
				// The full path chosen in the dialog is passed on. The only filter offered is
				// .xls.
				measurement.SaveAsSpreadSheet(dlg.FileName);
				Utils.LaunchUrl(dlg.FileName, false);
			}
		}
	}

#pragma warning restore 169
	#endregion

}
