/*
 * Reads and writes LicenseRequestFile objects as XML with the root element "LicenseRequestFile".
 * Path and stream inputs both funnel into one private reader overload. That overload returns null
 * when the document's root does not match, instead of throwing.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace ZALVOLOR.Licensing
{
    public class LicenseRequestFileSerializer
    {
        /// <summary>
        /// Creates or overwrites the file at path and closes the writer after a successful write.
        /// </summary>
        public static void Serialize(LicenseRequestFile file, string path)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(
                    typeof(LicenseRequestFile), new XmlRootAttribute("LicenseRequestFile"));

                TextWriter outputStream = new StreamWriter(path);

                serializer.Serialize(outputStream, file);

                outputStream.Close();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static LicenseRequestFile Deserialize(string path)
        {
            // Opens path for reading; the shared overload closes it only when deserialization
            // succeeds.
            return Deserialize(new StreamReader(path));
        }

        public static LicenseRequestFile Deserialize(Stream inputStream)
        {
            // Closing the reader after success also closes the caller's stream.
            return Deserialize(new StreamReader(inputStream));
        }

        private static LicenseRequestFile Deserialize(StreamReader streamFromDeserialize)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(
                    typeof(LicenseRequestFile), new XmlRootAttribute("LicenseRequestFile"));

                XmlReader reader = XmlReader.Create(streamFromDeserialize);

                // CanDeserialize checks only the root element name and namespace; content errors
                // surface from Deserialize as exceptions.
                if (serializer.CanDeserialize(reader))
                {
                    LicenseRequestFile f = new LicenseRequestFile();
                    f = (LicenseRequestFile)serializer.Deserialize(reader);

                    streamFromDeserialize.Close();
                    return f;
                }

                return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
