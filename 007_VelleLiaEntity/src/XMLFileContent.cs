/*
 * Wraps parsed file content as XMLRows; the constructor converts whatever input.GetContentAsClass
 * returns, and a null result fails inside the XMLRows constructor.
 */
using System.Xml.Serialization;
using VelleLia.Entity.Results;

namespace VelleLia.Entity
{
    public class XMLFileContent
    {
        public XMLRows Content { get; set; }
        public XMLFileContent() { }
        internal XMLFileContent(FXMLFileContent input)
        {
            Content = new XMLRows(input.GetContentAsClass());
        }
    }
}
