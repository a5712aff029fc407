// Replacement of Google's GData .NET client library, which NuGet does not serve: Google.GData.Client.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml;
using Google.GData.Extensions;

namespace Google.GData.Client
{
    /// <summary>
    /// Base of the Atom objects; CreateAtomSubElement makes the object for a child element.
    /// </summary>
    public abstract class AtomBase
    {
        /// <summary>Major version of the GData protocol that the object is read with.</summary>
        public int ProtocolMajor { get; set; }

        /// <summary>Local name of the element that the object stands for.</summary>
        public virtual string XmlName
        {
            get { return null; }
        }

        /// <summary>
        /// Makes the object for the child element that the reader is on; null when none is known.
        /// </summary>
        public virtual AtomBase CreateAtomSubElement(XmlReader reader, AtomFeedParser parser)
        {
            return null;
        }
    }

    /// <summary>
    /// Parser state handed to CreateAtomSubElement.
    /// </summary>
    public class AtomFeedParser
    {
        /// <summary>Element names that the parser knows.</summary>
        public AtomParserNameTable Nametable { get; } = new AtomParserNameTable();
    }

    /// <summary>
    /// Local names of the Atom elements.
    /// </summary>
    public class AtomParserNameTable
    {
        /// <summary>The atom:category element.</summary>
        public string Category
        {
            get { return "category"; }
        }
    }

    /// <summary>
    /// An atom:category element: its term and label.
    /// </summary>
    public class AtomCategory : AtomBase
    {
        public string Term { get; set; }
        public string Label { get; set; }

        /// <summary>Fills the category from its element.</summary>
        internal virtual void ReadElement(XmlElement element)
        {
            Term = element.GetAttribute("term");
            Label = element.GetAttribute("label");
        }
    }

    /// <summary>
    /// Categories in document order.
    /// </summary>
    public class AtomCategoryCollection : List<AtomCategory>
    {
    }

    /// <summary>
    /// An Atom entry, with the media file that it is uploaded with.
    /// </summary>
    public class AtomEntry
    {
        internal const string AtomNamespace = "http://www.w3.org/2005/Atom";

        public string Title { get; set; }
        public AtomId Id { get; set; }
        public List<XmlExtension> ExtensionElements { get; } = new List<XmlExtension>();
        public MediaFileSource MediaSource { get; set; }

        /// <summary>Writes the entry as Atom XML: the title, what a derived entry adds, then the extensions.</summary>
        internal void SaveToXml(XmlWriter writer)
        {
            writer.WriteStartElement("entry", AtomNamespace);
            writer.WriteElementString("title", AtomNamespace, Title);
            SaveInnerXml(writer);
            foreach (XmlExtension extension in ExtensionElements)
            {
                extension.Node.WriteTo(writer);
            }
            writer.WriteEndElement();
        }

        /// <summary>Writes the elements that a derived entry adds after the title.</summary>
        protected virtual void SaveInnerXml(XmlWriter writer)
        {
        }
    }

    /// <summary>
    /// The atom:id of an entry.
    /// </summary>
    public class AtomId
    {
        public AtomUri Uri { get; set; }
    }

    /// <summary>
    /// A URI as it stands in the document.
    /// </summary>
    public class AtomUri
    {
        public string Content { get; set; }
    }

    /// <summary>
    /// A media file to upload; the file is opened when the source is made.
    /// </summary>
    public class MediaFileSource
    {
        public MediaFileSource(string fileName, string contentType)
        {
            Data = File.OpenRead(fileName);
            ContentType = contentType;
        }

        internal Stream Data { get; }
        internal string ContentType { get; }
    }

    /// <summary>
    /// Settings of the requests that a service makes.
    /// </summary>
    public class GDataRequestFactory
    {
        /// <summary>Request timeout in milliseconds.</summary>
        public int Timeout { get; set; } = 100000;
    }

    /// <summary>
    /// Progress of an asynchronous operation, in percent.
    /// </summary>
    public class AsyncOperationProgressEventArgs : ProgressChangedEventArgs
    {
        public AsyncOperationProgressEventArgs(int progressPercentage, object userState)
            : base(progressPercentage, userState)
        {
        }
    }

    /// <summary>
    /// End of an asynchronous operation: the entry that the server returned, or the error, or a cancel.
    /// </summary>
    public class AsyncOperationCompletedEventArgs : AsyncCompletedEventArgs
    {
        public AsyncOperationCompletedEventArgs(AtomEntry entry, Exception error, bool cancelled, object userState)
            : base(error, cancelled, userState)
        {
            Entry = entry;
        }

        public AtomEntry Entry { get; }
    }
}
