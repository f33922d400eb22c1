using System;
using System.Linq;
using RadeonProRender;
using Rhino.Geometry;

namespace ProRender
{
    /// <summary>
    /// Hands a mesh's vertices, normals, texture coordinates and faces to the renderer. Normals and
    /// texture coordinates the mesh lacks are sent as zeros.
    /// </summary>
    class RprMeshConverter
    {
        private readonly Mesh mesh;

        public RprMeshConverter(Mesh mesh)
        {
            this.mesh = mesh;
        }

        /// <summary>
        /// Returns the new shape, or IntPtr.Zero for a mesh without vertices or faces.
        /// </summary>
        public IntPtr CreateMesh(IntPtr context)
        {
            if (mesh == null || mesh.Vertices.Count == 0 || mesh.Faces.Count == 0)
                return IntPtr.Zero;

            int count = mesh.Vertices.Count;
            float[] vertices = mesh.Vertices.SelectMany(v => new[] { v.X, v.Y, v.Z }).ToArray();
            float[] normals = mesh.Normals.Count == count ? mesh.Normals.SelectMany(n => new[] { n.X, n.Y, n.Z }).ToArray() : new float[count * 3];
            float[] texcoords = mesh.TextureCoordinates.Count == count ? mesh.TextureCoordinates.SelectMany(t => new[] { t.X, t.Y }).ToArray() : new float[count * 2];
            // Quads keep their four corners; triangles have C == D and send three.
            int[] indices = mesh.Faces.SelectMany(f => f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C }).ToArray();
            int[] faceVertexCounts = mesh.Faces.Select(f => f.IsQuad ? 4 : 3).ToArray();

            Rpr.Check(Rpr.ContextCreateMesh(context, vertices, normals, texcoords, indices, faceVertexCounts, out IntPtr shape));
            return shape;
        }
    }
}
