/*
 * Holds the environment light built for reflection and refraction usage. Create asks the base
 * class for the light and returns false when none is made. It then applies a fixed 90-degree
 * rotation about X and about Z.
 */
using System;
using RadeonProRender;
using Rhino;
using Rhino.Geometry;
using Rhino.Render;

namespace ProRender
{
    class RprReflectRefractEnvironment : RprEnvironment
    {
        /// <summary>
        /// Stays zero until Create succeeds, and is exposed through LightPtr.
        /// </summary>
        private IntPtr reflectRefractLight = IntPtr.Zero;
        public RprReflectRefractEnvironment(RprEngine engine) :base(engine)
        {
            
        }

        public override IntPtr LightPtr
        {
            get { return reflectRefractLight; }
        }

        public bool Create(RenderEnvironment environment)
        {
            reflectRefractLight = CreateLight(environment, RenderEnvironment.Usage.ReflectionAndRefraction);
            if (reflectRefractLight == IntPtr.Zero)
                return false;
            
            //convert Z up to Y up 
            var angle = (float)RhinoMath.ToRadians(90);
            Transform xform1 = Transform.Rotation(angle, Vector3d.XAxis, Point3d.Origin);
            Transform xform2 = Transform.Rotation(angle, Vector3d.ZAxis, Point3d.Origin);
            // Both rotations pass through the origin, so only orientation changes;
            // ToFloatArray(true) passes the combined matrix in row-major order.
            var xform = xform1 * xform2;
            Rpr.Check(Rpr.LightSetTransform(reflectRefractLight, false, xform.ToFloatArray(true)));
            return true;
        }
    }
}
