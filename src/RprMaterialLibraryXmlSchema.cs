using System.Xml.Serialization;

namespace ProRender
{
    /// <summary>
    /// The xml of a library material file: a material root naming its closure (output) node, and
    /// the nodes with their parameters. A "connection" parameter's value names another node.
    /// </summary>
    public class RprMaterialLibraryXmlSchema
    {
        [XmlRoot("material")]
        public class material
        {
            [XmlAttribute]
            public string name;

            [XmlAttribute]
            public string closure_node;

            [XmlElement("node")]
            public materialNode[] node = new materialNode[0];
        }

        public class materialNode
        {
            [XmlAttribute]
            public string name;

            [XmlAttribute]
            public string type;

            [XmlElement("param")]
            public materialNodeParam[] param = new materialNodeParam[0];
        }

        public class materialNodeParam
        {
            [XmlAttribute]
            public string name;

            [XmlAttribute]
            public string type;

            [XmlAttribute]
            public string value;
        }
    }
}
