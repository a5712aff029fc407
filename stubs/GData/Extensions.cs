// Replacement of Google's GData .NET client library, which NuGet does not serve: Google.GData.Extensions.
using System.Xml;

namespace Google.GData.Extensions
{
    /// <summary>
    /// An extension element given as XML, written into the entry as it stands.
    /// </summary>
    public class XmlExtension
    {
        public XmlExtension(XmlNode node)
        {
            Node = node;
        }

        internal XmlNode Node { get; }
    }
}
