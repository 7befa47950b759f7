// Stand-in for Vector's AUTOSAR 4 data server (GenTool_CsDataServerDomAsr4), which is not available
// here: a domain loads .arxml files as XML, and its model finds elements by their SHORT-NAME path,
// renames them (which marks their file changed) and lists the references that name no loaded
// element; the domain saves the changed files.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

using GenTool_CsDataServerAsrBase;
using GenTool_CsDataServerAsrBase.Impl;
using GenTool_CsDataServerDomAsr4.Iface;
using Meta.Iface;

namespace GenTool_CsDataServerDomAsr4.Iface
{
    /// <summary>
    /// The AUTOSAR model over all files of a domain.
    /// </summary>
    public interface IAUTOSAR
    {
        IMetaCollectionInstance UnresolvedReferences { get; }

        ArElement Find(string path);
    }

    /// <summary>
    /// The loaded files and their model.
    /// </summary>
    public interface IDomain
    {
        event EventHandler<IMessage> MessageEvent;

        IAUTOSAR Model { get; }

        IEnumerable<ArFile> Files { get; }

        void Load(string path, bool option);

        void Save();
    }
}

namespace GenTool_CsDataServerDomAsr4
{
    /// <summary>
    /// Creates domains.
    /// </summary>
    public sealed class DomainFactory
    {
        public static DomainFactory Instance { get; } = new DomainFactory();

        /// <summary>
        /// Creates a domain with no files.
        /// </summary>
        /// <returns>The new domain.</returns>
        public IDomain Create()
        {
            return new Domain();
        }
    }

    /// <summary>
    /// A loaded .arxml file.
    /// </summary>
    public sealed class ArFile
    {
        public string FilePath { get; private set; }

        public bool Dirty { get; private set; }

        internal XDocument Document { get; private set; }

        /// <summary>
        /// Creates a loaded file.
        /// </summary>
        internal ArFile(string filePath, XDocument document)
        {
            FilePath = filePath;
            Document = document;
            Document.Changed += (sender, e) => Dirty = true;
        }
    }

    /// <summary>
    /// An element of the model that has a SHORT-NAME.
    /// </summary>
    public sealed class ArElement
    {
        private readonly XElement m_shortName;

        /// <summary>
        /// Creates the element from its SHORT-NAME node.
        /// </summary>
        internal ArElement(XElement shortName)
        {
            m_shortName = shortName;
        }

        public string ShortName
        {
            get { return m_shortName.Value; }
            set { m_shortName.Value = value; }
        }

        /// <summary>
        /// "/" followed by the SHORT-NAMEs of the element and its ancestors, joined by "/".
        /// </summary>
        public string Path
        {
            get
            {
                return "/" + string.Join("/", m_shortName.Parent.AncestorsAndSelf().Reverse()
                    .Select(e => e.Element(AutosarModel.Namespace + "SHORT-NAME")).Where(n => n != null).Select(n => n.Value));
            }
        }
    }

    /// <summary>
    /// The AUTOSAR model over all files loaded into a domain.
    /// </summary>
    public sealed class AutosarModel : IAUTOSAR
    {
        internal static readonly XNamespace Namespace = "http://autosar.org/schema/r4.0";

        private readonly IList<ArFile> m_files;

        /// <summary>
        /// Creates the model over the domain's files.
        /// </summary>
        internal AutosarModel(IList<ArFile> files)
        {
            m_files = files;
        }

        /// <summary>
        /// The target paths of the references that name no element of the loaded files.
        /// </summary>
        public IMetaCollectionInstance UnresolvedReferences
        {
            get
            {
                var paths = new HashSet<string>(Elements().Select(e => e.Path));
                return new MetaCollectionInstance(m_files.SelectMany(f => f.Document.Descendants())
                    .Where(e => e.Attribute("DEST") != null).Select(e => e.Value.Trim()).Where(p => !paths.Contains(p)));
            }
        }

        /// <summary>
        /// Finds an element by its path.
        /// </summary>
        /// <param name="path">The path, such as "/Package/Element".</param>
        /// <returns>The element, or null if no loaded file holds it.</returns>
        public ArElement Find(string path)
        {
            return Elements().FirstOrDefault(e => e.Path == path);
        }

        /// <summary>
        /// The elements of all files that have a SHORT-NAME.
        /// </summary>
        private IEnumerable<ArElement> Elements()
        {
            return m_files.SelectMany(f => f.Document.Descendants(Namespace + "SHORT-NAME")).Select(n => new ArElement(n));
        }
    }

    /// <summary>
    /// The loaded files and their model.
    /// </summary>
    internal sealed class Domain : IDomain
    {
        private readonly List<ArFile> m_files = new List<ArFile>();

        public event EventHandler<IMessage> MessageEvent;

        public IAUTOSAR Model { get; private set; }

        public IEnumerable<ArFile> Files
        {
            get { return m_files; }
        }

        /// <summary>
        /// Creates a domain with no files.
        /// </summary>
        public Domain()
        {
            Model = new AutosarModel(m_files);
        }

        /// <summary>
        /// Loads an AUTOSAR 4 file; any other XML file is reported by a message and not loaded.
        /// </summary>
        /// <param name="path">The file.</param>
        /// <param name="option">Not used by this stand-in.</param>
        public void Load(string path, bool option)
        {
            XDocument document;
            try
            {
                document = XDocument.Load(path);
            }
            catch (XmlException e)
            {
                throw new DataServerException(string.Format("{0}: {1}", path, e.Message), e);
            }

            if (document.Root.Name != AutosarModel.Namespace + "AUTOSAR")
            {
                MessageEvent?.Invoke(this, new DataServerMessage("Error", "NotAutosar4",
                    string.Format("{0} is not an AUTOSAR 4 file: its root is {1}", path, document.Root.Name)));
                return;
            }

            m_files.Add(new ArFile(path, document));
        }

        /// <summary>
        /// Writes every changed file to its path.
        /// </summary>
        public void Save()
        {
            foreach (var file in m_files.Where(f => f.Dirty))
            {
                file.Document.Save(file.FilePath);
            }
        }
    }
}
