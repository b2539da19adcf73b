using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Common
{
    /// <summary>
    /// Reads XML without the risky parts: a document with a DTD is refused and nothing outside the
    /// document (entities, schemas) is ever fetched.
    /// </summary>
    public static class XmlReaderSafe
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>An XML reader over the stream that refuses DTDs and resolves nothing. The stream stays open.</summary>
        public static XmlReader GetReader(Stream stream)
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                CloseInput = false
            };
            return XmlReader.Create(stream, settings);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Deserializes the file with XmlSerializer through a safe reader. A missing file, a DTD or
        /// XML that does not fit T throws.
        /// </summary>
        public static T ReadFromXmlFile<T>(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (XmlReader reader = GetReader(stream))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
