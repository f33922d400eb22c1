using System.IO;
using Rhino.PlugIns;
using Rhino.Render;
using Rhino.UI;

namespace ProRender
{
    class ProRenderPlugIn : Rhino.PlugIns.PlugIn
    {
        public ProRenderPlugIn()
        {
            // Only the first instance constructed is kept, and later ones never replace it.
            if (Instance == null)
                Instance = this;
        }

        public static ProRenderPlugIn Instance
        {
            get;
            private set;
        }

        /// <summary>
        /// Turns the renderer's tracing on for the contexts created after it is set.
        /// </summary>
        public bool ProRenderTraceEnabled { get; set; }

        /// <summary>
        /// The material library in the Library folder beside the plug-in, loaded by OnLoad.
        /// </summary>
        public RprMaterialLibrary MaterialLibrary { get; private set; }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            MaterialLibrary = new RprMaterialLibrary(Path.Combine(Path.GetDirectoryName(Assembly.Location), "Library"));
            RealtimeDisplayMode.RegisterDisplayModes(this);
            RenderContent.RegisterContent(this);
            Panels.RegisterPanel(this, typeof(RprMaterialLibraryPanel), "ProRender Material Library", null);
            return LoadReturnCode.Success;
        }

    }
}
