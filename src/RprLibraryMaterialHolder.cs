using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Rhino;
using Rhino.Display;
using Rhino.Render;

namespace ProRender
{
    /// <summary>
    /// A library material file read from its xml.
    /// </summary>
    internal class RprLibraryMaterialHolder
    {
        private readonly string xmlPath;
        private readonly RprMaterialLibraryXmlSchema.material material;

        public RprLibraryMaterialHolder(string xmlPath)
        {
            this.xmlPath = xmlPath;
            using (var stream = File.OpenRead(xmlPath))
                material = (RprMaterialLibraryXmlSchema.material)new XmlSerializer(typeof(RprMaterialLibraryXmlSchema.material)).Deserialize(stream);
        }

        /// <summary>
        /// The material's output node, named by the root's closure_node; null when there is none.
        /// </summary>
        public RprMaterialLibraryXmlSchema.materialNode ClosureNode
        {
            get { return material.node.FirstOrDefault(n => n.name == material.closure_node); }
        }

        public bool IsUber
        {
            get { return ClosureNode?.type == "UBER"; }
        }

        /// <summary>
        /// Reads a float4 value, "r, g, b, a"; missing components are 0, and alpha 1. False when a
        /// component is not a number.
        /// </summary>
        public static bool ColorFromRprValueString(string value, out Color4f color)
        {
            color = new Color4f(0, 0, 0, 1);
            var components = new float[] { 0, 0, 0, 1 };
            var parts = (value ?? "").Split(',');
            for (int i = 0; i < parts.Length && i < 4; i++)
            {
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out components[i]))
                    return false;
            }
            color = new Color4f(components[0], components[1], components[2], components[3]);
            return true;
        }

        /// <summary>
        /// The file of the named image node, relative to the xml's folder; false when the node is
        /// missing or is no image.
        /// </summary>
        public bool GetTexturePath(string nodeName, out string path)
        {
            path = null;
            var node = material.node.FirstOrDefault(n => n.name == nodeName);
            var data = node?.param.FirstOrDefault(p => p.name == "data");
            if (node?.type != "IMAGE_TEXTURE" || data == null)
                return false;
            path = Path.Combine(Path.GetDirectoryName(xmlPath), data.value);
            return true;
        }

        /// <summary>
        /// Fills the material's fields from the closure node: float4 values as colours or floats,
        /// uint values as integers, and connected images as bitmap texture children.
        /// </summary>
        public void BuildRenderMaterial(RprLibraryMaterial renderMaterial, RhinoDoc doc)
        {
            var node = ClosureNode;
            if (node == null)
                return;

            renderMaterial.BeginChange(RenderContent.ChangeContexts.Program);
            foreach (var param in node.param)
            {
                var info = RprLibraryMaterialParams.Find(param.name);
                if (info == null)
                    continue;

                if (param.type == "float4" && ColorFromRprValueString(param.value, out var color))
                {
                    if (info.Type == RprLibraryMaterialParams.ParamType.Color)
                        renderMaterial.Fields.Set(param.name, color);
                    else
                        renderMaterial.Fields.Set(param.name, color.R);
                }
                else if (param.type == "uint" && int.TryParse(param.value, out int number))
                {
                    renderMaterial.Fields.Set(param.name, number);
                }
                else if (param.type == "connection" && GetTexturePath(param.value, out var path))
                {
                    var texture = RenderContentType.NewContentFromTypeId(ContentUuids.BitmapTextureType, doc);
                    texture.SetParameter("filename", path);
                    renderMaterial.SetChild(texture, param.name);
                    renderMaterial.SetChildSlotOn(param.name, true, RenderContent.ChangeContexts.Program);
                }
            }
            renderMaterial.EndChange();
            renderMaterial.Converted = true;
        }
    }
}
