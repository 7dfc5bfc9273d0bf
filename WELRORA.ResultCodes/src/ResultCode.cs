/*
 * Models one result code entry. Its four persisted properties raise PropertyChanged only when a
 * new value differs from the stored one. Equality and hashing use only IndexResultCode, so two
 * entries with the same index compare equal even if their other properties differ. The group index
 * and the shared static image directory are not persisted; together with the index they build a
 * file name, which is used to find a JPEG on disk or a WMF in the assembly resources.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

using WELRORA.UtilsManaged;

namespace WELRORA.ResultCodes
{
	/// <summary>
	/// An instance of this class implements a result code entry. </summary>
	[Serializable]
	[ComVisible(false)]
    public class ResultCode :
		IEquatable<ResultCode>, INotifyPropertyChanged
	{
		/// <summary>
		/// Is serizalized/deserialized. </summary>
		public int IndexResultCode
		{
			get { return _indexResultCode; }
			set
			{
				// Comparing first means assigning the current value raises no event.
				if (_indexResultCode != value)
				{
					_indexResultCode = value;
					OnPropertyChanged("IndexResultCode");
				}
			}
		}
		int _indexResultCode;

		/// <summary>
		/// Is serizalized/deserialized. </summary>
		public string Description
		{
			get { return _description; }
			set
			{
				if (_description != value)
				{
					_description = value;
					OnPropertyChanged("Description");
				}
			}
		}
		string _description;

		/// <summary>
		/// Is serizalized/deserialized. </summary>
		public ENFailCodes FailCode
		{
			get { return _failCode; }
			set
			{
				if (_failCode != value)
				{
					_failCode = value;
					OnPropertyChanged("FailCode");
				}
			}
		}
		ENFailCodes _failCode;

		/// <summary>
		/// Is serizalized/deserialized. </summary>
		public bool UsePercentage
		{
			get { return _usePercentage; }
			set
			{
				if (_usePercentage != value)
				{
					_usePercentage = value;
					OnPropertyChanged("UsePercentage");
				}
			}
		}
		bool _usePercentage;

		/// <summary>
		/// Is not serizalized/deserialized. </summary>
		[XmlIgnore]
		public int IndexResultCodeGroup;

		/// <summary>
		/// Is not serizalized/deserialized. </summary>
		public static String ImageDirectory { get; set; }

		/// <summary>
		/// Is not serizalized/deserialized. </summary>
		[XmlIgnore]
		public String Picture
		{
			get
			{
				// Picture checks the disk on every read. It returns null unless ImageDirectory is
				// set, the directory exists and the file for this group and index exists.
				if (!String.IsNullOrEmpty(ImageDirectory) && Directory.Exists(ImageDirectory))
				{
					// name does not depend on culture or localization
					String path = Path.Combine(
						ImageDirectory, GetPathPicture(
						    IndexResultCodeGroup, IndexResultCode, ".jpg"));
					if (File.Exists(path))
					{
						return path;
					}
				}
				// not found...
				return null;
			}
		}
		/// <summary>
		/// Builds the name from zero-padded numbers with the invariant culture. For example, group
		/// 12, code 345 and ".jpg" give "RCOD_000012_000345.jpg"; values above six digits simply
		/// make the name longer.
		/// </summary>
		public static String GetPathPicture(int resultCodeGroup, int resultCode, string extension)
		{
			// path for image file
			return Path.ChangeExtension(
				String.Format(CultureInfo.InvariantCulture, "RCOD_{0:D6}_{1:D6}",
				resultCodeGroup, resultCode), extension);

		}

		public static System.Drawing.Image GetWmfImageFromResource(int resultCodeGroup, int resultCode)
		{
			// Only an IOException is caught, traced and turned into a null result; any other
			// exception reaches the caller.
			try
			{
				string resourceName = ResultCode.GetPathPicture(resultCodeGroup, resultCode, ".wmf");
				// get from manifest resource for the App type
				Uri resource = new Uri("pack://application:,,,/WELRORA.ResultCodes;Component/Resources/ImagesResultCodes/" + resourceName);
				return Utils.GetImageFromResource(resource);
			}
			catch (IOException ex)
			{
				Trace.WriteLine(Utils.DescribeExpectedException(ex));
			}
			return null;
		}

		#region IEquatable<ResultCode> Members

		public bool Equals(ResultCode other)
		{
			// A null argument is never equal.
			if (ReferenceEquals(other, null))
				return false;
			if (IndexResultCode != other.IndexResultCode)
				return false;
			return true;
		}

		public override bool Equals(object other)
		{
			// Null fails the type test, so it returns false; a derived type passes and is compared
			// by index.
			if (!(other is ResultCode))
				return false;
			return Equals((ResultCode)other);
		}

		public override int GetHashCode()
		{
			return IndexResultCode.GetHashCode();
		}
		#endregion // IEquatable<ResultCode> Members

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged = null;

		/// <summary>
		/// Nothing is raised when no handler is attached.
		/// </summary>
		protected virtual void OnPropertyChanged(String name)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(name));
		}
		#endregion // INotifyPropertyChanged Members

	}
}
