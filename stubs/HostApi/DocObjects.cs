// Stand-in for the CAD host program's display, document-object, file and settings API: plain
// types that hold what they are given, with only the members that the plug-in and the example call.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Rhino.Display;
using Rhino.FileIO;

namespace Rhino.Display
{
    public struct Color4f
    {
        public float R, G, B, A;
        public Color4f(float red, float green, float blue, float alpha) { R = red; G = green; B = blue; A = alpha; }
        public Color4f(Color color) : this(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f) { }
        public static Color4f Black => new Color4f(0, 0, 0, 1);
        public static Color4f White => new Color4f(1, 1, 1, 1);
        /// <summary>Luminance.</summary>
        public float L => 0.2126f * R + 0.7152f * G + 0.0722f * B;
        public Color AsSystemColor() => Color.FromArgb(Byte(A), Byte(R), Byte(G), Byte(B));
        static int Byte(float v) => (int)Math.Round(Math.Clamp(v, 0f, 1f) * 255);
        public override string ToString() => $"{R:0.###},{G:0.###},{B:0.###},{A:0.###}";
    }

    public class DisplayPipelineAttributes
    {
        /// <summary>The pass limit of a realtime display mode; -1 means no limit.</summary>
        public int RealtimeRenderPasses { get; set; } = -1;
    }
}

namespace Rhino.DocObjects
{
    public class ViewportInfo
    {
        /// <summary>
        /// This stub keeps a fixed frustum with no way to change it, whereas a RhinoCommon
        /// ViewportInfo's frustum can be set.
        /// </summary>
        readonly double left = -1, right = 1, bottom = -0.75, top = 0.75, near = 0.1, far = 1000;

        public Rhino.Geometry.Point3d CameraLocation { get; set; } = new Rhino.Geometry.Point3d(0, -20, 5);
        public Rhino.Geometry.Vector3d CameraDirection { get; set; } = new Rhino.Geometry.Vector3d(0, 1, -0.25);
        public Rhino.Geometry.Vector3d CameraUp { get; set; } = Rhino.Geometry.Vector3d.ZAxis;
        public bool IsPerspectiveProjection { get; set; } = true;
        public double Camera35mmLensLength { get; set; } = 50;
        public SizeF ViewScale { get; set; } = new SizeF(1, 1);
        public bool IsValid => CameraDirection.Length > 0 && right > left && top > bottom;

        /// <summary>The camera's Z axis, pointing back from the view direction.</summary>
        public Rhino.Geometry.Vector3d CameraZ
        {
            get
            {
                var z = -CameraDirection;
                z.Unitize();
                return z;
            }
        }

        public bool GetFrustum(out double left, out double right, out double bottom, out double top, out double nearDistance, out double farDistance)
        {
            left = this.left; right = this.right; bottom = this.bottom; top = this.top; nearDistance = near; farDistance = far;
            return IsValid;
        }
    }

    public class ViewInfo
    {
        public ViewInfo(ViewportInfo viewport) { Viewport = viewport; }
        public ViewportInfo Viewport { get; }
        public string WallpaperFilename { get; set; }
        public bool WallpaperHidden { get; set; }
    }

    public enum TextureType
    {
        None, Bitmap, Color = Bitmap, Bump, Transparency, Emap,
        PhysicallyBasedSubsurface, PhysicallyBasedScattering, PhysicallyBasedSSR, PhysicallyBasedMetallic,
        PhysicallyBasedSpecular, PhysicallyBasedRoughness, PhysicallyBasedAnisotropic, PhysicallyBasedAnisotropicRotation,
        PhysicallyBasedSheen, PhysicallyBasedSheenTint, PhysicallyBasedClearcoat, PhysicallyBasedClearcoatRoughness,
        PhysicallyBasedRefractionIOR, PhysicallyBasedRefractionRoughness, PhysicallyBasedTransparency, PhysicallyBasedEmission,
        PBR_Alpha, PBR_Displacement,
    }

    public class Texture
    {
        double[] blend = { 1, 0, 0, 0, 0 };
        public FileReference FileReference { get; set; }
        public string FileName => FileReference?.FullPath;
        public TextureType TextureType { get; set; } = TextureType.Bitmap;

        public void GetAlphaBlendValues(out double constant, out double a0, out double a1, out double a2, out double a3)
        {
            constant = blend[0]; a0 = blend[1]; a1 = blend[2]; a2 = blend[3]; a3 = blend[4];
        }

        public void SetAlphaBlendValues(double constant, double a0, double a1, double a2, double a3)
        {
            blend = new[] { constant, a0, a1, a2, a3 };
        }
    }

    public class PhysicallyBasedMaterial
    {
        readonly Dictionary<TextureType, Texture> textures = new Dictionary<TextureType, Texture>();
        public Color4f BaseColor { get; set; } = Color4f.White;
        public double Metallic { get; set; }
        public double Roughness { get; set; } = 0.5;
        public double Specular { get; set; } = 0.5;
        public double Subsurface { get; set; }
        public Color4f SubsurfaceScatteringColor { get; set; } = Color4f.White;
        public double SubsurfaceScatteringRadius { get; set; }
        public double Alpha { get; set; } = 1;
        public double Anisotropic { get; set; }
        public double AnisotropicRotation { get; set; }
        public double Clearcoat { get; set; }
        public double ClearcoatRoughness { get; set; }
        public Color4f Emission { get; set; } = Color4f.Black;
        public double Opacity { get; set; } = 1;
        public double OpacityIOR { get; set; } = 1.5;
        public double OpacityRoughness { get; set; }
        public double Sheen { get; set; }
        public double SheenTint { get; set; }
        public bool SetTexture(Texture texture, TextureType which) { textures[which] = texture; return true; }
        public Texture GetTexture(TextureType which) => textures.TryGetValue(which, out var t) ? t : null;
    }

    /// <summary>The display material: plain values, or physically based once converted.</summary>
    public class Material
    {
        public string Name { get; set; }
        public Color DiffuseColor { get; set; } = Color.White;
        public Color EmissionColor { get; set; } = Color.Black;
        public double Transparency { get; set; }
        public double IndexOfRefraction { get; set; } = 1;
        public double Reflectivity { get; set; }
        public PhysicallyBasedMaterial PhysicallyBased { get; private set; }

        public void ToPhysicallyBased()
        {
            if (PhysicallyBased != null)
                return;
            PhysicallyBased = new PhysicallyBasedMaterial
            {
                BaseColor = new Color4f(DiffuseColor),
                Emission = new Color4f(EmissionColor),
                Opacity = 1 - Transparency,
                OpacityIOR = IndexOfRefraction,
                Metallic = Reflectivity,
            };
        }
    }

    /// <summary>A mesh object of the document, with the render material it is assigned.</summary>
    public partial class RhinoObject
    {
        public Guid Id { get; } = Guid.NewGuid();
        public Rhino.Geometry.Mesh Geometry { get; internal set; }
        public Rhino.Render.RenderMaterial RenderMaterial { get; internal set; }
    }
}

namespace Rhino.FileIO
{
    public enum FileReferenceStatus { Unset, FullPathValid, FileNotFound }

    public class ContentHash
    {
        public byte[] Sha1 { get; private set; }

        /// <summary>Null when the file cannot be read.</summary>
        public static ContentHash CreateFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;
            return new ContentHash { Sha1 = System.Security.Cryptography.SHA1.HashData(File.ReadAllBytes(path)) };
        }
    }

    public class FileReference
    {
        /// <summary>
        /// This stub ignores relativePath and status, whereas RhinoCommon's FileReference keeps
        /// them as its RelativePath and FullPathStatus.
        /// </summary>
        public FileReference(string fullPath, string relativePath, ContentHash hash, FileReferenceStatus status)
        {
            FullPath = fullPath;
            ContentHash = hash;
        }

        public string FullPath { get; }
        public ContentHash ContentHash { get; }
    }
}

namespace Rhino.DocObjects.Custom
{
    // Only the namespace is used by the plug-in.
    static class Namespace { }
}

namespace Rhino.Runtime
{
    // Only the namespace is used by the plug-in.
    static class Namespace { }
}

namespace Rhino.Geometry.Collections
{
    // Only the namespace is used by the plug-in.
    static class Namespace { }
}

namespace Rhino.Collections
{
    public class ArchivableDictionary
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void Set(string key, int value) => values[key] = value;
        public void Set(string key, bool value) => values[key] = value;
        public void Set(string key, double value) => values[key] = value;
        public int GetInteger(string key, int defaultValue) => values.TryGetValue(key, out var v) ? Convert.ToInt32(v) : defaultValue;
        public bool GetBool(string key, bool defaultValue) => values.TryGetValue(key, out var v) ? Convert.ToBoolean(v) : defaultValue;
        public double GetDouble(string key, double defaultValue) => values.TryGetValue(key, out var v) ? Convert.ToDouble(v) : defaultValue;

        public ArchivableDictionary Clone()
        {
            var copy = new ArchivableDictionary();
            foreach (var pair in values)
                copy.values[pair.Key] = pair.Value;
            return copy;
        }

        internal string Text => string.Join(";", values.OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value));
    }
}

namespace Rhino
{
    /// <summary>A plug-in's settings, kept for the session.</summary>
    public class PersistentSettings
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public ICollection<string> Keys => values.Keys;
        public void SetInteger(string key, int value) => values[key] = value;
        public void SetBool(string key, bool value) => values[key] = value;

        public int GetInteger(string key)
        {
            if (!values.TryGetValue(key, out var v))
                throw new KeyNotFoundException(key);
            return Convert.ToInt32(v);
        }

        public int GetInteger(string key, int defaultValue) => values.ContainsKey(key) ? GetInteger(key) : defaultValue;
        public bool GetBool(string key, bool defaultValue) => values.TryGetValue(key, out var v) ? Convert.ToBoolean(v) : defaultValue;
    }

    public static class RhinoApp
    {
        /// <summary>Lines written to the command history, in order.</summary>
        public static List<string> CommandHistory { get; } = new List<string>();

        /// <summary>
        /// This stub prints the line to the console and keeps it in CommandHistory, whereas
        /// RhinoApp.WriteLine writes it to the host's command line.
        /// </summary>
        public static void WriteLine(string message)
        {
            lock (CommandHistory)
                CommandHistory.Add(message);
            Console.WriteLine(message);
        }

        public static void WriteLine(string format, object arg0) => WriteLine(string.Format(format, arg0));
    }
}
