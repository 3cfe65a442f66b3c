/*
 * Serializes a value to an XML string with an XmlSerializer for the static type T, not the value's
 * runtime type.
 */
namespace VALNEVIK.Huxley.Utilities.Serialization
{
    using System.IO;
    using System.Xml.Serialization;

    /// <summary>
    ///   XML serialization helpers.
    /// </summary>
    public static class XmlHelper
    {
        public static string SerializeTypeToXmlString<T>(T value)
        {
            using (var writer = new StringWriter())
            {
                // StringWriter reports UTF-16, so the XML declaration names utf-16.
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }
    }
}
