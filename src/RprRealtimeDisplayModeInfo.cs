/*
 * Registers the ProRender realtime mode with Rhino under a fixed name and GUID. It does not ask
 * for OpenGL drawing, and it names RprRealtimeDisplayMode as the type to create.
 */
using System;
using Rhino.Render;
namespace ProRender
{

    public class RprRealtimeDisplayModeInfo : RealtimeDisplayModeClassInfo
    {
        public override string Name
        {
            get { return "ProRender"; }
        }

        public override Guid GUID
        {
            get
            {
                return new Guid("1E719D4C-5FF4-4CE9-8C6E-9FD0A772FD3F");
            }
        }

        public override bool DrawOpenGl
        {
            get { return false; }
        }

        public override System.Type RealtimeDisplayModeType
        {
            get
            {
                return typeof(RprRealtimeDisplayMode);
            }
        }
    }
}
