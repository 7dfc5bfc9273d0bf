/*
 * Stores result code groups as one XML file each in a directory and loads them back. Write names
 * the file from the group index and description and records it in PathName, which Save then
 * serializes to through one shared XmlSerializer. Reading sets PathName to the source file, so a
 * later Save overwrites that file. GenerateResultCodeGroupsIfNeeded seeds a nearly empty directory
 * with sample groups and their images, and SaveStockImages exports each code's resource image as a
 * jpg. Groups compare equal and hash by index alone.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Serialization;
using WELRORA.UtilsManaged;

namespace WELRORA.ResultCodes
{
    [ComVisible(false)]
    [Serializable]
    public class ResultCodeGroup : IEquatable<ResultCodeGroup>
    {
        public const int IndexResultCodeGroupNone = 0;

        /// <summary>
        /// Passed to Utils.XmlWrite with each saved file.
        /// </summary>
        const string comment = "WELRORA Result Code Group";

        public int IndexResultCodeGroup { get; set; }
        public String Description { get; set; }
        public ObservableCollection<ResultCode> ResultCodes { get; set; }

        /// <summary>
        /// Not serialized; it holds the file path set by Write or by reading, and Save depends on
        /// it being set first.
        /// </summary>
        [Obsolete]
        [XmlIgnore]
        public string PathName;

        static private XmlSerializer _xmlSerializer;
        /// <summary>
        /// Builds the serializer on the first call and returns the same instance afterwards, reused
        /// for every group read and written.
        /// </summary>
        static private XmlSerializer GetXmlSerializer()
        {
            if (_xmlSerializer == null)
            {
                _xmlSerializer = new XmlSerializer(typeof(ResultCodeGroup));
            }

            return _xmlSerializer;
        }

        public void Write(String directory)
        {
            // Example: index 7 and description "Scratch" give "007_Scratch", and ChangeExtension
            // then adds ".xml"; a dot in the description is taken as an extension start, so "A.B"
            // becomes "007_A.xml".
            string filename = String.Format("{0:D3}_{1}", IndexResultCodeGroup, Description);
            filename = Path.ChangeExtension(filename, ".xml");

            // Save reads PathName, so it must be set before the call.
            PathName = Path.Combine(directory, filename);

            Save();
        }

        [Obsolete]
        public void Save()
        {
            XmlSerializer xmlSerializer = GetXmlSerializer();
            Utils.XmlWrite(xmlSerializer, PathName, this, comment);
        }

        public static void GenerateResultCodeGroupsIfNeeded(string directory)
        {
            // make sure target directory exists
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // any xml files in the target directory?
            string[] pathsFiles = Directory.GetFiles(directory, "*.xml");

            // if at most one xml file is found we consider it empty
            if (pathsFiles == null || pathsFiles.Length <= 1)
            {
                // Zero or one xml file triggers seeding; with two or more nothing is written, even
                // if those files are not groups.
                Trace.WriteLine(String.Format(CultureInfo.InvariantCulture,
                                              "Saving sample ResultCode Groups in '{0}'",
                                              directory));

                // get sample data
                List<ResultCodeGroup> resultCodeGroups = ExampleData.GenerateSampleResultCodeGroup();

                foreach (ResultCodeGroup resultCodeGroup in resultCodeGroups)
                {
                    // Each sample is written before its images, with offset 0 so the resource
                    // lookup and the file name use the same index.
                    resultCodeGroup.Write(directory);
                    SaveStockImages(resultCodeGroup, directory, 0);
                }
            }
        }

        // SaveStockImages
        public static void SaveStockImages(IEnumerable<ResultCodeGroup> resultCodeGroups, String directory, int dbaseIndexOffset4Table)
        {
            // make sure target directory exists
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // loop all group and save images of all items    	
            foreach (ResultCodeGroup resultCodeGroup in resultCodeGroups)
            {
                SaveStockImages(resultCodeGroup, directory, dbaseIndexOffset4Table);
            }
        }

        // SaveStockImages
        private static void SaveStockImages(ResultCodeGroup resultCodeGroup, String directory, int dbaseIndexOffset4Table)
        {
            // A null group or one without codes is skipped without error.
            if (resultCodeGroup != null && resultCodeGroup.ResultCodes != null)
            {
                // loop and save images of all result codes
                foreach (ResultCode resultCode in resultCodeGroup.ResultCodes)
                {
                    // The resource is looked up by the group index minus the offset, while the
                    // file name below uses the unadjusted index; e.g. group 105 with offset 100
                    // reads resource group 5 but names the file after 105.
                    System.Drawing.Image image = ResultCode.GetWmfImageFromResource(resultCodeGroup.IndexResultCodeGroup - dbaseIndexOffset4Table,
                                                                                    resultCode.IndexResultCode);
                    if (image != null)
                    {
                        string filename = ResultCode.GetPathPicture(resultCodeGroup.IndexResultCodeGroup,
                                                                    resultCode.IndexResultCode,
                                                                    ".wmf");

                        if (!String.IsNullOrEmpty(filename))
                        {
                            // The name is built with a .wmf extension and switched to jpg before
                            // saving.
                            filename = Path.ChangeExtension(filename, "jpg");

                            // With an empty directory the name stays as GetPathPicture returned
                            // it.
                            if (!String.IsNullOrEmpty(directory))
                            {
                                filename = Path.Combine(directory, filename);
                            }

                            Trace.WriteLine(String.Format("Saving '{0}'", filename));

                            Utils.SaveImage(filename, image);
                        }

                        // The image is disposed even when no file name was produced.
                        image.Dispose();
                    }
                }
            }
        }

        // sXmlRead
        private static ResultCodeGroup sXmlRead(string file)
        {
            XmlSerializer xmlSerializer = GetXmlSerializer();

            ResultCodeGroup resultCodeGroup;

            using (XmlTextReader xmlReader = new XmlTextReader(file))
            {
                // With no resolver, external DTDs and entities referenced by the file are not
                // fetched.
                xmlReader.XmlResolver = null;
                resultCodeGroup = (ResultCodeGroup)xmlSerializer.Deserialize(xmlReader);
                resultCodeGroup.PathName = file;
            }

            return resultCodeGroup;
        }

        // GetResultCodeGroups
        public static ObservableCollection<ResultCodeGroup> GetResultCodeGroups(string directory)
        {
            // Creates the shared serializer up front; sXmlRead would otherwise create it on the
            // first file.
            GetXmlSerializer();

            // browse all xml files in the directory
            string[] pathsFiles = Directory.GetFiles(directory, "*.xml");

            if (pathsFiles != null)
            {
                ObservableCollection<ResultCodeGroup> resultCodeGroups = new ObservableCollection<ResultCodeGroup>();

                foreach (string file in pathsFiles)
                {
                    // A file that fails to deserialize throws out of this method, and no partial
                    // collection is returned.
                    ResultCodeGroup resultCodeGroup = sXmlRead(file);
                    resultCodeGroups.Add(resultCodeGroup);
                }

                return resultCodeGroups;
            }
            else
            {
                return null;
            }
        }

        #region equal/not equal operator overload

        public static bool operator ==(ResultCodeGroup resultCodeGroup1, ResultCodeGroup resultCodeGroup2)
        {
            if (ReferenceEquals(resultCodeGroup1, null))
            {
                // Two nulls are equal; null and non-null are not.
                return ReferenceEquals(resultCodeGroup2, null);
            }

            return resultCodeGroup1.Equals(resultCodeGroup2);
        }

        public static bool operator !=(ResultCodeGroup resultCodeGroup1, ResultCodeGroup resultCodeGroup2)
        {
            return !(resultCodeGroup1 == resultCodeGroup2);
        }

        #endregion equal/not equal operator overload

        #region iequatable and object equals override

        public override bool Equals(object other)
        {
            if (!(other is ResultCodeGroup))
            {
                return false;
            }

            return Equals((ResultCodeGroup)other);
        }

        public override int GetHashCode()
        {
            // Hashes the same field Equals compares, so equal groups share a hash.
            return IndexResultCodeGroup.GetHashCode();
        }

        public bool Equals(ResultCodeGroup other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            // Only the index is compared; description and codes are ignored, so a renamed group
            // still equals the original.
            if (this.IndexResultCodeGroup == other.IndexResultCodeGroup)
            {
                return true;
            }

            return false;
        }

        #endregion
    }
}
