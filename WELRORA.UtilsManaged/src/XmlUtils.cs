using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace WELRORA.UtilsManaged
{
    /// <summary>
    /// Reads objects from XML files. The root element chooses the type: T itself or the one of
    /// the extra types (assignable to T) that the serializer writes under that element name, so
    /// files written by Utils.XmlWrite with the object's own type come back even when T is a base
    /// class or an interface. Every reader returns null (and traces why) when the file cannot be
    /// read or holds another kind of object.
    /// </summary>
    public static class XmlUtils
    {
        static readonly Dictionary<string, XmlSerializer> serializers = new Dictionary<string, XmlSerializer>();

        public static T XmlRead<T>(string file, XmlAttributeOverrides overrides)
        {
            return Read<T>(() => XmlReader.Create(file), file, null, overrides);
        }

        /// <summary>
        /// The overrides are optional only so that XmlRead(file, null) keeps meaning "no
        /// overrides".
        /// </summary>
        public static T XmlRead<T>(string file, Type[] extraTypes, XmlAttributeOverrides overrides = null)
        {
            return Read<T>(() => XmlReader.Create(file), file, extraTypes, overrides);
        }

        public static T DeserializeFile<T>(string file, Type[] extraTypes)
        {
            return Read<T>(() => XmlReader.Create(file), file, extraTypes, null);
        }

        internal static T Read<T>(Func<XmlReader> open, string source, Type[] extraTypes, XmlAttributeOverrides overrides)
        {
            extraTypes = extraTypes ?? Type.EmptyTypes;
            try
            {
                using (XmlReader reader = open())
                {
                    reader.MoveToContent();
                    Type rootType = FindRootType(typeof(T), extraTypes, overrides, reader.LocalName, reader.NamespaceURI);
                    if (rootType == null)
                    {
                        Trace.WriteLine(string.Format("{0}XML root <{1}> in '{2}' is no {3}", Utils.Timestamp, reader.LocalName, source, typeof(T).Name));
                        return default(T);
                    }
                    return (T)GetSerializer(rootType, extraTypes, overrides).Deserialize(reader);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is XmlException || ex is InvalidOperationException)
            {
                Trace.WriteLine(string.Format("{0}Cannot read '{1}': {2}", Utils.Timestamp, source, Utils.DescribeException(ex)));
                return default(T);
            }
        }

        static Type FindRootType(Type declared, Type[] extraTypes, XmlAttributeOverrides overrides, string localName, string ns)
        {
            var importer = overrides == null ? new XmlReflectionImporter() : new XmlReflectionImporter(overrides);
            IEnumerable<Type> candidates = declared.IsInterface ? extraTypes : new[] { declared }.Concat(extraTypes);
            foreach (Type candidate in candidates.Where(t => declared.IsAssignableFrom(t) && !t.IsInterface))
            {
                XmlTypeMapping mapping = importer.ImportTypeMapping(candidate);
                if (mapping.ElementName == localName && (mapping.Namespace ?? "") == ns)
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Serializers with extra types or overrides build a new assembly each time they are
        /// created; those without overrides are kept here.
        /// </summary>
        static XmlSerializer GetSerializer(Type rootType, Type[] extraTypes, XmlAttributeOverrides overrides)
        {
            if (overrides != null)
            {
                return new XmlSerializer(rootType, overrides, extraTypes, null, null);
            }
            if (extraTypes.Length == 0)
            {
                return new XmlSerializer(rootType);
            }
            string key = string.Join("|", new[] { rootType }.Concat(extraTypes).Select(t => t.AssemblyQualifiedName));
            lock (serializers)
            {
                XmlSerializer serializer;
                if (!serializers.TryGetValue(key, out serializer))
                {
                    serializer = new XmlSerializer(rootType, extraTypes);
                    serializers.Add(key, serializer);
                }
                return serializer;
            }
        }
    }
}
