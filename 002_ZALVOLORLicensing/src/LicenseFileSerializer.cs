/*
 * Converts LicenseFile objects to and from XML using XmlSerializer with the root element name
 * "LicenseFile". That name must match what Deserialize checks with CanDeserialize. Writing leaves
 * the document unsigned, since signing is separate, while LicenseFile.Load verifies the signature
 * before calling Deserialize.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Xml;

namespace ZALVOLOR.Licensing
{
	public class LicenseFileSerializer
	{
	    public static void Serialize(LicenseFile file, string path)
	    {
            // This overload owns the writer and closes it after serializing.
            var writer = new StreamWriter(path);
			Serialize(file, writer);

            writer.Close();
	    }

        public static void Serialize(LicenseFile file, Stream outputStream)
        {
            // Wraps the caller's stream; the caller keeps ownership of outputStream.
            Serialize(file, new StreamWriter(outputStream));
        }

        private static void Serialize(LicenseFile file, StreamWriter sw)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(LicenseFile), new XmlRootAttribute("LicenseFile"));

                TextWriter outputStream = sw;

                serializer.Serialize(outputStream, file);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static LicenseFile Deserialize(string path)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(LicenseFile), new XmlRootAttribute("LicenseFile"));

                var sr = new StreamReader(path);

                XmlReader reader = XmlReader.Create(sr);

                // Returns null rather than throwing when the root element is not "LicenseFile".
                if (serializer.CanDeserialize(reader))
                {
                    LicenseFile f = new LicenseFile();
                    f = (LicenseFile)serializer.Deserialize(reader);

                    // The reader is closed only on the successful path.
                    sr.Close();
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
