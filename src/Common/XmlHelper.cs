/*
 * Converts objects to and from XML text with XmlSerializer; serialization uses the object's
 * runtime type.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Torritix.Client.Framework.Common
{
    public static class XmlHelper
    {
        public static string SerializeObject(object obj)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(obj.GetType()).Serialize(writer, obj);
                return writer.ToString();
            }
        }

        /// <summary>Returns null when the text is not XML of that type.</summary>
        public static object DeserializeObject(Type type, string xml)
        {
            try
            {
                using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
                {
                    var serializer = new XmlSerializer(type);
                    // CanDeserialize checks the root element against the type, so XML for another
                    // type gives null instead of an exception. Errors that are neither
                    // XmlException nor InvalidOperationException, such as a null string, still
                    // throw.
                    return serializer.CanDeserialize(reader) ? serializer.Deserialize(reader) : null;
                }
            }
            catch (Exception e) when (e is XmlException || e is InvalidOperationException)
            {
                return null;
            }
        }
    }
}
