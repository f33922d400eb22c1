/*
 * Holds the skylighting environment light. It returns false if none is created, otherwise it
 * applies the same fixed axis rotation as the reflection and refraction environment, so the two
 * lights stay aligned.
 */
using System;
using RadeonProRender;
using Rhino;
using Rhino.Geometry;
using Rhino.Render;

namespace ProRender
{
    class RprSkylightEnvironment : RprEnvironment
    {
        IntPtr skylight = IntPtr.Zero;

        public RprSkylightEnvironment(RprEngine engine) :base(engine)
        {
            
        }

        public override IntPtr LightPtr
        {
            get { return skylight; }
        }

        public bool Create(RenderEnvironment environment)
        {
            // LightPtr keeps returning zero if creation fails.
            skylight = CreateLight(environment, RenderEnvironment.Usage.Skylighting);
            if (skylight == IntPtr.Zero)
                return false;

            //convert Z up to Y up 
            var angle = (float)RhinoMath.ToRadians(90);
            Transform xform1 = Transform.Rotation(angle, Vector3d.XAxis, Point3d.Origin);
            Transform xform2 = Transform.Rotation(angle, Vector3d.ZAxis, Point3d.Origin);
            var xform = xform1 * xform2;
            Rpr.Check(Rpr.LightSetTransform(skylight, false, xform.ToFloatArray(true)));
            return true;
        }
    }
}
