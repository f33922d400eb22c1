using System.IO;
using System.Xml.Serialization;

namespace ProRender
{
    /// <summary>
    /// The material library: an index file listing the categories and their materials. Each
    /// material is a folder, named by its fileName, holding fileName.xml and fileName.jpg.
    /// </summary>
    public class RprMaterialLibrary
    {
        public const string IndexFileName = "library.xml";

        /// <summary>
        /// A folder without an index file gives an empty library.
        /// </summary>
        public RprMaterialLibrary(string libraryPath)
        {
            LibraryPath = libraryPath;
            string indexPath = Path.Combine(libraryPath, IndexFileName);
            if (File.Exists(indexPath))
            {
                using (var stream = File.OpenRead(indexPath))
                    Library = (library)new XmlSerializer(typeof(library)).Deserialize(stream);
            }
        }

        public string LibraryPath { get; }

        public library Library { get; } = new library();

        [XmlRoot("library")]
        public class library
        {
            [XmlElement("category")]
            public category[] categories = new category[0];
        }

        public class category
        {
            [XmlAttribute]
            public string name;

            [XmlElement("material")]
            public material[] materials = new material[0];
        }

        public class material
        {
            [XmlAttribute]
            public string name;

            [XmlAttribute]
            public string fileName;
        }
    }
}
