using System.Collections.Generic;

namespace ProRender
{
    /// <summary>
    /// copy all params into a dictionary with param names for easier lookup
    /// </summary>
    internal class RprLibraryMaterialNodeHolder
    {
        private RprMaterialLibraryXmlSchema.materialNode node;

        public Dictionary<string, RprMaterialLibraryXmlSchema.materialNodeParam> Parameters { get; private set; } = new Dictionary<string, RprMaterialLibraryXmlSchema.materialNodeParam>();
        /// <summary>
        /// Keys are parameter names; a duplicate name in the node makes Add throw.
        /// </summary>
        public RprLibraryMaterialNodeHolder(RprMaterialLibraryXmlSchema.materialNode node)
        {
            this.node = node;
            foreach(var param in node.param)
            {
                Parameters.Add(param.name, param);
            }
        }
    }
}
