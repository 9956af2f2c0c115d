/*
 * Turns an object into an XML string with an XmlSerializer built for T, and back. Both directions
 * must use the same T, since the serializer's element names come from that type.
 */
using System.IO;
using System.Xml.Serialization;

namespace SnmpEnabler
{
    /// <summary>
    /// Keeps objects as XML strings in the settings
    /// </summary>
    public static class SerializationHelper
    {
        public static string SerializeObject<T>(T obj)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, obj);
                return writer.ToString();
            }
        }

        public static T DeserializeObject<T>(string xml)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var reader = new StringReader(xml))
            {
                return (T)serializer.Deserialize(reader);
            }
        }
    }
}
