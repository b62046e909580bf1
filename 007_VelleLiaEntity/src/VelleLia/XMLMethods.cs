/*
 * Converts between XML text and objects with XmlSerializer, mostly for the Data part of a
 * Response, which is cast to an XmlNode array whose first node holds the payload. The plain
 * variants deserialize the first node's outer XML or each node in turn. The text getters return an
 * empty string when the cast fails or no node is present, while ResponsData_to_ClassWithCorrection
 * throws FisCatResponseException in those cases. Before that method deserializes, XMLNumberTagFix
 * strips trailing digits from each segment ending at a '>', and XMLstringFixes also turns &lt; and
 * &gt; back into signs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using VelleLia;
using VelleLia.Entity;

namespace VelleLia
{
    /// <summary>
    /// NORRELIXFisCat Call DLL XML Methods for internal use
    /// </summary>
    static class XMLMethods
    {
        internal static T XMLString_to_Class<T>(string s) where T : new()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            StringReader reader = new StringReader(s);
            return (T)serializer.Deserialize(reader);
        }
        internal static string Class_to_XMLString<T>(T input)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            string result = "";
            using (var stringwriter = new StringWriter())
            {
                using (var xmlWriter = XmlWriter.Create(stringwriter))
                {
                    serializer.Serialize(xmlWriter, input);
                    result = stringwriter.ToString();
                }
            }
            return result;
        }
        internal static T InnerXMLString_to_Class<T>(string s) where T : new()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            StringReader reader = new StringReader(s);
            return (T)serializer.Deserialize(reader);
        }
        internal static List<T> InnerXMLStrings_to_ClassList<T>(List<XmlNode> input) where T : new()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            List<T> list = new List<T>();
            foreach (var r in input)
            {
                // One serializer built for T is reused for each node. Each node's OuterXml,
                // including its own element tag, is what gets deserialized.
                StringReader reader = new StringReader(r.OuterXml);
                T t = (T)serializer.Deserialize(reader);
                list.Add(t);
            }
            return list;
        }
        internal static T ResponsData_to_Class<T>(Response input) where T : new()
        {
            XmlNode[] xmlNodes = new XmlNode[1];
            T result = new T();

            try
            {
                // If Data is not an XmlNode array the cast throws, and the exception passes on to
                // the caller.
                xmlNodes = (XmlNode[])input.Data;
            }
            catch (Exception e)
            {
                throw e;
            }
            // With no nodes the caller gets a fresh new T() rather than null, and nodes after the
            // first are ignored.
            if (xmlNodes != null && xmlNodes.Length != 0)
            {
                result = InnerXMLString_to_Class<T>(xmlNodes[0].OuterXml);
            }
            return result;
        }
        internal static List<T> ResponsesData_to_Class<T>(Response input) where T : new()
        {
            List<XmlNode> xmlNodes = new List<XmlNode>();
            List<T> list = new List<T>();
            try
            {
                xmlNodes = ((XmlNode[])input.Data).ToList();
            }
            catch (Exception e)
            {
                throw e;
            }
            if (xmlNodes != null || xmlNodes.Count > 0)
            {
                list = InnerXMLStrings_to_ClassList<T>(xmlNodes);
            }
            return list;
        }

        internal static string GetInnerXML(Response input)
        {
            XmlNode[] xmlNodes = new XmlNode[1];
            string result = "";
            try
            {
                xmlNodes = (XmlNode[])input.Data;
            }
            catch (Exception)
            {
                // Unlike the deserializing methods, a failed cast here is swallowed and yields an
                // empty string.
                xmlNodes = null;
            }
            if (xmlNodes != null && xmlNodes.Length != 0)
            {
                result = xmlNodes[0].InnerXml;
            }
            return result;
        }

        internal static string GetInnerText(Response input)
        {
            XmlNode[] xmlNodes = new XmlNode[1];
            string result = "";
            try
            {
                xmlNodes = (XmlNode[])input.Data;
            }
            catch (Exception)
            {
                xmlNodes = null;
            }
            if (xmlNodes != null && xmlNodes.Length != 0)
            {
                result = xmlNodes[0].InnerText;
            }
            return result;
        }

        
        private static string CorrectString(string s)
        {
            if (NumberCheck(s))
            {
                // Each recursive call removes one trailing digit, so "<item12" becomes "<item1"
                // and then "<item".
                return CorrectString(s.Substring(0, s.Length - 1));
            }
            return s;
        }

        private static bool NumberCheck(string s)
        {
            int n;
            // Only the last character is tested, and int.TryParse on a single character succeeds
            // just for the digits 0 to 9.
            bool isNumeric = int.TryParse(s[s.Length - 1].ToString(), out n);
            if (isNumeric)
            {
                return true;
            }
            return false;
        }

        internal static string XMLNumberTagFix(string input)
        {
            string returnstring = "";

            int closeIndex = 0;
            int segmentLength = 0;
            int searchindex = 0;

            while (true)
            {
                // Each pass takes the text from searchindex up to the next '>', trims its trailing
                // digits and puts the '>' back. For example, "<a1>x</a1>" gives the segments "<a1"
                // and "x</a1", so the result is "<a>x</a>". Text after the last '>' is appended
                // unchanged.
                closeIndex = input.IndexOf(">", searchindex);
                if (closeIndex < 0)
                {
                    break;
                }
                segmentLength = closeIndex - searchindex;
                returnstring = returnstring + CorrectString(input.Substring(searchindex, segmentLength)) + ">";
                searchindex = closeIndex + 1;
            }

            returnstring = returnstring + input.Substring(searchindex, input.Length - searchindex);

            return returnstring;

        }

        internal static string XMLG_S_SignFix(string input)
        {
            // Only &lt; and &gt; are turned back into signs. Other entities stay as they are.
            return input.Replace("&lt;", "<").Replace("&gt;", ">");
        }

        internal static string XMLstringFixes(string input)
        {
            // The tag fix runs first, so '>' signs that only appear once &gt; is decoded are not
            // taken as tag ends.
            return XMLG_S_SignFix(XMLNumberTagFix(input));
        }

        internal static T ResponsData_to_ClassWithCorrection<T>(Response input) where T : new()
        {
            XmlNode[] xmlNodes = new XmlNode[1];
            T result = new T();

            try
            {
                // A null Response gives null through the ?. operator and so reaches the empty-data
                // exception below, not a NullReferenceException.
                xmlNodes = (XmlNode[])input?.Data;
            }
            catch (Exception e)
            {
                throw new Exceptions.FisCatResponseException("Response data can't convert to XmlNode", e);
            }
            if (xmlNodes != null && xmlNodes.Length != 0)
            {
                // Unlike ResponsData_to_Class, this uses the first node's InnerXml, so the node's
                // own wrapper element is dropped and its content must be the root element of T.
                result = InnerXMLString_to_Class<T>(XMLNumberTagFix(xmlNodes[0].InnerXml));
            }
            else
            {
                throw new Exceptions.FisCatResponseException("Response data part is null or it is empty");
            }
            return result;
        }

    }

}
