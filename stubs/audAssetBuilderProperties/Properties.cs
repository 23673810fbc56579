// Stand-in for the asset builder properties library: a wave's XML (WaveProperties) and the bank's
// properties XML (BankProperties), written from the calls in src/BankBuilder.cs. Everything set is
// written into the XML at once, so a copy taken later carries it.
using System;
using System.Linq;
using System.Xml.Linq;

namespace audAssetBuilderProperties
{
    public interface IChunkContainer
    {
        /// <summary>Adds a Chunk element with the name and size, or updates the size of an existing one.</summary>
        void AddOrUpdateChunk(string name, int size);
    }

    public class ChunkContainer : IChunkContainer
    {
        protected readonly XElement m_element;

        public ChunkContainer(XElement element)
        {
            m_element = element;
        }

        public void AddOrUpdateChunk(string name, int size)
        {
            XElement chunk = m_element.Elements("Chunk").FirstOrDefault(c => (string)c.Attribute("name") == name);
            if (chunk == null)
            {
                chunk = new XElement("Chunk", new XAttribute("name", name));
                m_element.Add(chunk);
            }
            chunk.SetAttributeValue("size", size);
        }
    }

    //=========================================================================================================

    /// <summary>The BuiltAsset element of a wave XML.</summary>
    public class BuiltAsset : ChunkContainer
    {
        public BuiltAsset(XElement element)
            : base(element)
        {
        }

        public string Name => (string)m_element.Attribute("name");
        public uint NameHash { set { m_element.SetAttributeValue("nameHash", value); } }
        public uint Size { set { m_element.SetAttributeValue("size", value); } }
    }

    public class WaveProperties
    {
        public WaveProperties(string path)
            : this(XDocument.Load(path).Root)
        {
        }

        public WaveProperties(XElement rootNode)
        {
            RootNode = rootNode;
            BuiltAsset = new BuiltAsset(rootNode.Element("BuiltAsset"));
        }

        public XElement RootNode { get; }
        public BuiltAsset BuiltAsset { get; }
    }

    //=========================================================================================================

    /// <summary>The bank's properties: its own chunks (the streaming global object's) and every wave.</summary>
    public class BankProperties : ChunkContainer
    {
        public BankProperties()
            : base(new XElement("Bank"))
        {
        }

        public uint HeaderSize { set { m_element.SetAttributeValue("headerSize", value); } }
        public uint Size { set { m_element.SetAttributeValue("size", value); } }
        public uint MetadataSize { set { m_element.SetAttributeValue("metadataSize", value); } }
        public DateTime DateTime { set { m_element.SetAttributeValue("dateTime", value); } }
        public string AwcMd5 { set { m_element.SetAttributeValue("awcMd5", value); } }

        /// <summary>Adds a copy of the wave's root node; what is set on the returned wave lands in the bank.</summary>
        public WaveProperties AddWaveProperties(XElement rootNode)
        {
            var copy = new XElement(rootNode);
            m_element.Add(copy);
            return new WaveProperties(copy);
        }

        public void Save(string path)
        {
            new XDocument(m_element).Save(path);
        }
    }
}
