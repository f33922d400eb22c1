/*
 * Static helpers for clamping, color scaling, gamma preprocessing, transforms, normal-map
 * generation and content hashing. CreateNormalMap builds on SampleHeight, Clamp, IntegerRound and
 * iClamp. RprTexture uses ApplyPreprocessGamma when filling texture pixels and OffMainThreadHash
 * when building cache keys.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Display;
using System;
using System.Drawing;
using Rhino.DocObjects;
using RadeonProRender;

namespace ProRender
{
    static class RprUtilities
    {
        public static float FloatClamp(float value, float min, float max)
        {
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }

        public static Color4f MultiplyColor(Color4f color, float amt)
        {
            // Alpha is kept, and nothing is clamped: (0.5, 0.2, 1, 0.8) times 2 gives (1, 0.4, 2,
            // 0.8).
            return new Color4f(color.R * amt, color.G * amt, color.B * amt, color.A);
        }

        public static int Clamp(int x, int min, int max)
        {
            // The max is applied before the min, so if min exceeds max the result is min;
            // Clamp(300, 0, 255) gives 255.
            x = x >= max ? max : x;
            x = x <= min ? min : x;
            return x;
        }

        public static int SampleHeight(int dx, int dy, int x, int y, Size size, char[] buffer, int stride, float scale)
        {
            // Adding the size before the modulo wraps offsets of -1 around: x=0, dx=-1, width 4
            // gives column 3. Only the first channel of each pixel is read, then scaled and
            // clamped to 0..255.
            return Clamp((int)(buffer[(((dx + x + size.Width) % size.Width) + ((dy + y + size.Height) % size.Height) * size.Width) * stride] * scale), 0, 255);
        }

        public static int IntegerRound(double Value)
        {
            // Rounds half away from zero: 2.5 gives 3 and -2.5 gives -3.
            if (Value >= 0.0)
                return (int)(Value + 0.5);
            else
                return -(int)(-Value + 0.5);
        }

        /// <summary>
        /// Returns a char used as a 0..255 channel value.
        /// </summary>
        public static char iClamp(int val, int low, int hi)
        {
            if (val <= low) return (char)low;
            if (val >= hi) return (char)hi;
            return (char)val;
        }

        public static Color4f ApplyPreprocessGamma(Color4f color, bool bForTexture, LinearWorkflow workflow)
        {
            var active = bForTexture ? workflow.PreProcessTextures : workflow.PreProcessColors;
            var gamma = workflow.PreProcessGamma;

            // Gamma is applied only when the matching workflow flag is on and gamma differs from
            // 1. With gamma 2.2, red 0.5 becomes about 0.218; alpha is never changed.
            if (active && Math.Abs(1.0f - gamma) > Single.Epsilon)
            {
                var pow_r = (float)Math.Pow(color.R, gamma);
                var pow_g = (float)Math.Pow(color.G, gamma);
                var pow_b = (float)Math.Pow(color.B, gamma);

                return new Color4f(pow_r, pow_g, pow_b, color.A);
            }
            return color;
        }

        /// <summary>
        /// Builds a plane-to-world aligned x/y plane at a given point.
        /// Used as a transformation when dealing with plane-directed lights.
        /// </summary>
        public static Transform DirectionalTransform(Point3d location, Vector3d direction)
        {
            // Transformation that represents a plane-to-world alignment
            Transform p2w = new Transform(1.0);

            // Reverse direction to face back at plane origin
            direction = -direction;
            // Unitize leaves a zero vector unchanged, which the length test below catches.
            direction.Unitize();

            // Calculate 'x' direction
            Vector3d x = Vector3d.CrossProduct(Vector3d.ZAxis, direction);
            x.Unitize();

            // The cross product is zero when direction is plus or minus Z. Crossing with Y then
            // gives plus or minus X, which is already unit length.
            if (x.Length < 1.0e-8)
            {
                x = Vector3d.CrossProduct(Vector3d.YAxis, direction);
            }

            // Calculate 'y' direction
            Vector3d y = Vector3d.CrossProduct(direction, x);
            // Crossing direction with x completes a right-handed frame whose third axis is the
            // reversed direction.
            y.Unitize();

            // Set the vectors as rows of the transform
            p2w.M00 = x.X;
            // x, y and direction fill columns 0 to 2 and location fills column 3. Plane X, Y and Z
            // therefore map onto these vectors, and the plane origin maps to location.
            p2w.M01 = y.X;
            p2w.M02 = direction.X;
            p2w.M03 = location.X;

            p2w.M10 = x.Y;
            p2w.M11 = y.Y;
            p2w.M12 = direction.Y;
            p2w.M13 = location.Y;

            p2w.M20 = x.Z;
            p2w.M21 = y.Z;
            p2w.M22 = direction.Z;
            p2w.M23 = location.Z;

            return p2w;
        }

        public static char[] CreateNormalMap(char[] buffer, Size textureSize, int stride, float scale)
        {
            // The output has four chars per pixel, with the scaled height in alpha and the encoded
            // normal in RGB.
            char[] normalMapData = new char[textureSize.Width * textureSize.Height * 4];
            Vector3d N = new Vector3d(127.5, 127.5, 127.5);
            const double texelScale = 1.0 / 255.0;
            Vector3d tsn = Vector3d.Zero;

            for (int y = 0; y < textureSize.Height; ++y)
            {
                for (int x = 0; x < textureSize.Width; ++x)
                {
                    int index = x + (y * textureSize.Width);
                    int offset = stride * index;

                    var alpha = buffer[offset];
                    normalMapData[offset + 3] = (char)Clamp((int)(alpha * scale), 0, 255);

                    // The eight neighbours wrap around the edges, so border pixels are sampled
                    // from the opposite side.
                    int s11 = SampleHeight(-1, -1, x, y, textureSize, buffer, stride, scale);
                    int s12 = SampleHeight(0, -1, x, y, textureSize, buffer, stride, scale);
                    int s13 = SampleHeight(1, -1, x, y, textureSize, buffer, stride, scale);
                    int s21 = SampleHeight(-1, 1, x, y, textureSize, buffer, stride, scale);
                    int s22 = SampleHeight(0, 1, x, y, textureSize, buffer, stride, scale);
                    int s23 = SampleHeight(1, 1, x, y, textureSize, buffer, stride, scale);
                    int s31 = SampleHeight(-1, 0, x, y, textureSize, buffer, stride, scale);
                    int s32 = SampleHeight(1, 0, x, y, textureSize, buffer, stride, scale);

                    // A Sobel-style filter: Y weights the rows above and below 1, 2, 1, and X does
                    // the same for the left and right columns. Z is fixed at 1.
                    tsn.Y = ((s11 + 2 * s12 + s13 - s21 - 2 * s22 - s23) * texelScale);
                    tsn.X = ((s11 - s13 + 2 * s31 - 2 * s32 + s21 - s23) * texelScale);
                    tsn.Z = 1.0;

                    var square_length = (float)tsn.SquareLength;
                    float factor = (float)(1.0 / (Math.Sqrt(square_length)) * 127.5);
                    // The normal is scaled to length 127.5 and shifted by 127.5, mapping -1..1 to
                    // 0..255. A flat area gives (0, 0, 1), which becomes (127.5, 127.5, 255) and
                    // rounds to (128, 128, 255).
                    tsn = tsn * factor + N;

                    normalMapData[offset] = iClamp(IntegerRound(tsn.X), 0, 255); //redToNormal
                    normalMapData[offset + 1] = iClamp(IntegerRound(tsn.Y), 0, 255); //greenToNormal
                    normalMapData[offset + 2] = iClamp(IntegerRound(tsn.Z), 0, 255); //blueToNormal
                }
            }

            return normalMapData;
        }

        public static Transform FloatArrayToTransform(Single[] matrix)
        {
            // The 16 floats are read row by row: entries 0 to 3 become the first row.
            return new Transform()
            {
                M00 = matrix[0],
                M01 = matrix[1],
                M02 = matrix[2],
                M03 = matrix[3],

                M10 = matrix[4],
                M11 = matrix[5],
                M12 = matrix[6],
                M13 = matrix[7],

                M20 = matrix[8],
                M21 = matrix[9],
                M22 = matrix[10],
                M23 = matrix[11],

                M30 = matrix[12],
                M31 = matrix[13],
                M32 = matrix[14],
                M33 = matrix[15],
            };
        }

        public static bool GetWorldPlaneToCameraTransform(ViewportInfo viewport, double distanceFromCamera,
          out Transform transform)
        {
            // An invalid viewport leaves the identity and returns false.
            transform = Transform.Identity;
            if (!viewport.IsValid)
                return false;

            // Camera plane facing the camera.
            var plane_to_world = Transform.ChangeBasis(
              new Plane(viewport.CameraLocation - distanceFromCamera * viewport.CameraZ, viewport.CameraZ),
              Plane.WorldXY);

            // Screen scale.
            var s = viewport.ViewScale;
            // Scales X and Y by the view scale and leaves Z alone. As the right operand below, it
            // is applied before the plane mapping.
            var scale = Transform.Diagonal(new Vector3d(s.Width, s.Height, 1.0));

            transform = plane_to_world * scale;
            return true;
        }

        public static uint OffMainThreadHash(this RenderContent content, LinearWorkflow workflow)
        {
            // The content hash leaves out the linear workflow and units, then the workflow hash is
            // mixed in. The same content under two workflows therefore gets two hashes.
            return RhinoMath.CRC32(content.RenderHashExclude(CrcRenderHashFlags.ExcludeLinearWorkflow | CrcRenderHashFlags.ExcludeUnits, ""), workflow.Hash);
        }
    }
}
