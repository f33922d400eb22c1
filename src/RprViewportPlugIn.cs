using Rhino.PlugIns;

namespace ProRender
{
    class RprViewportPlugIn : Rhino.PlugIns.PlugIn
    {
        public RprViewportPlugIn()
        {
            // Only the first instance constructed is kept, and later ones never replace it.
            if (Instance == null)
                Instance = this;
        }

        public static RprViewportPlugIn Instance
        {
            get;
            private set;
        }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            return LoadReturnCode.Success;
        }

    }
}
