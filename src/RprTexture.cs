using Rhino;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Display;
using System.Drawing;
using Rhino.DocObjects;
using System;
using RadeonProRender;

namespace ProRender
{
    /// <summary>
    /// Bakes a RenderTexture into an RPR float image, cached per engine by a CRC of everything that
    /// changes the pixels.
    /// </summary>
    class RprTexture
    {
        public class Flip
        {
            bool x, y;

            public Flip(bool _x, bool _y)
            {
                x = _x; y = _y;
            }

            public bool X { get { return x; } }
            public bool Y { get { return y; } }

            public static readonly Flip None = new Flip(false, false);
            public static readonly Flip FlipX = new Flip(true, false);
            public static readonly Flip FlipY = new Flip(false, true);
            public static readonly Flip Both = new Flip(true, true);
        }

        public class Image
        {
            public IntPtr Img = IntPtr.Zero;
            public uint Crc;
            public Image(IntPtr img, uint crc)
            {
                Img = img;
                Crc = crc;
            }
        }


        /// <summary>
        /// Each axis falls back to 2048 on its own. A reported 512 by 0 gives 512x2048. Depth is
        /// ignored.
        /// </summary>
        public static Size TextureSize(RenderTexture texture)
        {
            // The default size is 2048x2048.
            Size default_texture_size = new Size(2048, 2048);
            Size size = default_texture_size;

            // Ask the plugin what size it wants this texture.
            texture.PixelSize(out int w, out int h, out int d);

            // If the plugin returns a valid size, use it.
            if (w != 0)
                size.Width = w;

            if (h != 0)
                size.Height = h;

            return size;
        }


        public static Image CreateTexture(RprEngine engine, RenderTexture texture, TextureEvaluator evaluator, TextureType type, Flip flip, bool UseDiffuseAlphaForTransparency, bool UseWorkflow)
        {
            // See if this texture is already in the cache.
            // If not add it to be generated in PostRender
            var cache_workflow = texture.IsLinear() ? new LinearWorkflow() : engine.Workflow;
            var crc = RhinoMath.CRC32(TextureCrc(texture, type, cache_workflow, flip, UseDiffuseAlphaForTransparency), UseWorkflow ? 1 : 0);
            var rpr_texture = engine.GetTexture(crc);
            // On a cache hit the evaluator is never initialized or sampled.
            if (rpr_texture != System.IntPtr.Zero)
                return new Image(rpr_texture, crc);

            // Initialize the texture evaluator once per texture.
            evaluator.Initialize();

            // Build the image buffer
            var size = TextureSize(texture);
            // Four floats (RGBA) per texel. The 2048x2048 default is 16,777,216 floats, or 64 MiB.
            var buffer = new float[size.Width * size.Height * 4];

            var worldAxisX = new Vector3d(0, 0, 0);
            var worldAxisY = new Vector3d(0, 0, 0);

            float xFactor = 1.0f / size.Width;
            float yFactor = 1.0f / size.Height;

            for (int y = 0; y < size.Height; y++)
            {
                // If the flip is set for this axis, reverse the y iteration as well.
                int stride = (flip.Y ? size.Height - 1 - y : y) * size.Width * 4;

                // Samples at texel centres. With a height of 4, v takes 0.125, 0.375, 0.625 and
                // 0.875.
                var v = yFactor * (y + 0.5f);
                for (int x = 0; x < size.Width; x++)
                {
                    var u = xFactor * (x + 0.5f);
                    var uv = new Point3d(u, v, 0);
                    var color = evaluator.GetColor(uv, worldAxisX, worldAxisY);

                    if (UseWorkflow)
                        color = RprUtilities.ApplyPreprocessGamma(color, true, cache_workflow);

                    // If the flip is set for this axis, reverse the x iteration as well.
                    int offset = (flip.X ? size.Width - 1 - x : x) * 4;

                    // Stride to the correct output row and add the column offset.
                    int addr = stride + offset;

                    // Transparency maps store inverted alpha or inverted luminance in RGB, with
                    // alpha forced to 1.
                    if (type == TextureType.Transparency)
                    {
                        if (UseDiffuseAlphaForTransparency)
                        {
                            buffer[addr] = buffer[addr + 1] = buffer[addr + 2] = 1.0f - color.A;
                        }
                        else
                        {
                            float transparency = 1.0f - color.L;
                            buffer[addr] = transparency;
                            buffer[addr + 1] = transparency;
                            buffer[addr + 2] = transparency;
                        }
                        buffer[addr + 3] = 1.0f;
                    }
                    else
                    {
                        buffer[addr] = color.R;
                        buffer[addr + 1] = color.G;
                        buffer[addr + 2] = color.B;
                        buffer[addr + 3] = color.A;
                    }
                }
            }
            unsafe
            {
                // Build the RPR API structures.
                Rpr.ImageDesc rprImageDescription;
                rprImageDescription.Depth = 1;
                rprImageDescription.Height = (uint)size.Height;
                rprImageDescription.Width = (uint)size.Width;
                // Bytes per row: 16 per texel, so a width of 2048 gives 32768.
                rprImageDescription.RowPitch = sizeof(float) * 4 * (uint)size.Width;
                rprImageDescription.SlicePitch = 0;

                Rpr.ImageFormat format;
                format.NumComponents = 4;
                format.Type = (uint)Rpr.ComponentType.Float32;

                // Push the texture into RPR
                var rpr_object = System.Runtime.InteropServices.GCHandle.Alloc(rprImageDescription, System.Runtime.InteropServices.GCHandleType.Pinned);
                // Both objects are pinned so the GC cannot move them while the native call reads
                // them. They are released right after the call.
                var handle_buffer = System.Runtime.InteropServices.GCHandle.Alloc(buffer, System.Runtime.InteropServices.GCHandleType.Pinned);

                try
                {
                    Rpr.Check(Rpr.ContextCreateImage(engine.Context, format, rpr_object.AddrOfPinnedObject(), handle_buffer.AddrOfPinnedObject(), out rpr_texture));
                }
                finally
                {
                    rpr_object.Free();
                    handle_buffer.Free();
                }
            }

            // 'Collect' this texture for caching later.
            engine.CollectImage(crc, rpr_texture);

            return new Image(rpr_texture, crc);
        }

        /// <summary>
        /// Create a CRC of the RenderTexture for use in caching.
        /// </summary>
        /// <returns>The hash of the specified texture.</returns>
        static uint TextureCrc(RenderTexture texture, TextureType type, LinearWorkflow workflow, Flip flip, bool bDiffuseAlphaForTransparency)
        {
            var crc = texture.OffMainThreadHash(workflow);
            var workflow_crc = workflow.Hash;
            return RhinoMath.CRC32(RhinoMath.CRC32(RhinoMath.CRC32(RhinoMath.CRC32(RhinoMath.CRC32(RhinoMath.CRC32(0, crc), workflow_crc), (int)type), flip.X ? 1 : 0), flip.Y ? 1 : 0), bDiffuseAlphaForTransparency ? 1 : 0);
        }
    }
}
