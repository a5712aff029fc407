// Replacement of Google's GData .NET client library, which NuGet does not serve: its MediaRss extensions.
using System.Xml;

namespace Google.GData.Extensions.MediaRss
{
    /// <summary>
    /// A media:category element: a term under a scheme.
    /// </summary>
    public class MediaCategory
    {
        internal const string MediaNamespace = "http://search.yahoo.com/mrss/";

        public MediaCategory(string term, string scheme)
        {
            Term = term;
            Scheme = scheme;
        }

        internal string Term { get; }
        internal string Scheme { get; }

        /// <summary>Writes the element.</summary>
        internal void Save(XmlWriter writer)
        {
            writer.WriteStartElement("media", "category", MediaNamespace);
            writer.WriteAttributeString("scheme", Scheme);
            writer.WriteString(Term);
            writer.WriteEndElement();
        }
    }
}
