using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace WELRORA.UtilsManaged
{
    public static partial class Utils
    {
        #region XML

        /// <summary>
        /// Writes data as indented XML with the comment after the XML declaration.
        /// </summary>
        public static void XmlWrite(XmlSerializer xmlSerializer, string path, object data, string comment)
        {
            var settings = new XmlWriterSettings { Indent = true };
            using (XmlWriter writer = XmlWriter.Create(path, settings))
            {
                writer.WriteStartDocument();
                if (!string.IsNullOrEmpty(comment))
                {
                    writer.WriteComment(comment);
                }
                xmlSerializer.Serialize(writer, data);
            }
        }

        /// <summary>
        /// Writes data with a serializer for its own type, so the root element is named after
        /// that type; overrides may be null.
        /// </summary>
        public static void XmlWrite(string path, object data, XmlAttributeOverrides overrides, string comment)
        {
            XmlSerializer serializer = overrides == null
                ? new XmlSerializer(data.GetType())
                : new XmlSerializer(data.GetType(), overrides);
            XmlWrite(serializer, path, data, comment);
        }

        /// <summary>
        /// Attributes for a member of a base type that may hold any of the given types: each is
        /// written as an element named after its type.
        /// </summary>
        public static XmlAttributes GetXmlAttributes(params Type[] types)
        {
            var attributes = new XmlAttributes();
            foreach (Type type in types)
            {
                attributes.XmlElements.Add(new XmlElementAttribute(type.Name, type));
            }
            return attributes;
        }

        /// <summary>
        /// Reads a T from XML text whose root element is T or one of extraTypes; null when it
        /// cannot be read.
        /// </summary>
        public static T DeserializeXmlString<T>(string xml, Type[] extraTypes)
        {
            return XmlUtils.Read<T>(() => XmlReader.Create(new StringReader(xml)), "XML text", extraTypes, null);
        }

        #endregion
    }
}
