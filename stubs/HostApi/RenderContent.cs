// Stand-in for the CAD host program's render content API (materials, textures, environments and
// their fields): contents hold the parameters, fields and children they are given, and the host's
// built-in textures evaluate plainly from their parameters. Only what the plug-in and the example
// call is here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render.Fields;
using Rhino.UI.Controls;

namespace Rhino.Render.Fields
{
    public class Field
    {
        /// <summary>
        /// The textured flag is dropped here, so a field made by AddTextured is a plain field; in
        /// Rhino a textured field also carries its child slot's on state and amount.
        /// </summary>
        internal Field(string key, object value, string prompt, int sectionId, bool textured)
        {
            Key = key; ValueAsObject = value; Prompt = prompt; SectionId = sectionId;
        }

        public string Key { get; }
        public string Prompt { get; }
        public int SectionId { get; }
        public object ValueAsObject { get; internal set; }
    }

    public class Color4fField : Field
    {
        internal Color4fField(string key, object value, string prompt, int sectionId, bool textured) : base(key, value, prompt, sectionId, textured) { }
        public Color4f Value => (Color4f)ValueAsObject;
    }

    public class FloatField : Field
    {
        internal FloatField(string key, object value, string prompt, int sectionId, bool textured) : base(key, value, prompt, sectionId, textured) { }
        public float Value => (float)ValueAsObject;
    }

    public class FieldDictionary
    {
        readonly List<Field> fields = new List<Field>();

        Field Add(string key, object value, string prompt, int sectionId, bool textured)
        {
            Field field = value is Color4f ? new Color4fField(key, value, prompt, sectionId, textured)
                : value is float ? new FloatField(key, value, prompt, sectionId, textured)
                : new Field(key, value, prompt, sectionId, textured);
            fields.RemoveAll(f => f.Key == key);
            fields.Add(field);
            return field;
        }

        public Field Add(string key, bool value) => Add(key, value, key, -1, false);
        public Field Add(string key, string value) => Add(key, value, key, -1, false);
        public Field Add(string key, bool value, string prompt, int sectionId) => Add(key, value, prompt, sectionId, false);
        public Field Add(string key, int value, string prompt, int sectionId) => Add(key, value, prompt, sectionId, false);
        public Field Add(string key, float value, string prompt, int sectionId) => Add(key, value, prompt, sectionId, false);
        public Field Add(string key, Color4f value, string prompt, int sectionId) => Add(key, value, prompt, sectionId, false);
        /// <summary>
        /// treatAsLinear is not used by any AddTextured overload here, and the field gets no
        /// texture slot of its own.
        /// </summary>
        public Field AddTextured(string key, bool value, string prompt, bool treatAsLinear, int sectionId) => Add(key, value, prompt, sectionId, true);
        public Field AddTextured(string key, int value, string prompt, bool treatAsLinear, int sectionId) => Add(key, value, prompt, sectionId, true);
        public Field AddTextured(string key, float value, string prompt, bool treatAsLinear, int sectionId) => Add(key, value, prompt, sectionId, true);
        public Field AddTextured(string key, string value, string prompt, bool treatAsLinear, int sectionId) => Add(key, value, prompt, sectionId, true);
        public Field AddTextured(string key, Color4f value, string prompt, bool treatAsLinear, int sectionId) => Add(key, value, prompt, sectionId, true);

        public Field GetField(string key) => fields.FirstOrDefault(f => f.Key == key);

        public bool TryGetValue<T>(string key, out T value)
        {
            value = default;
            var field = GetField(key);
            if (field == null || !(field.ValueAsObject is T || field.ValueAsObject is IConvertible && typeof(IConvertible).IsAssignableFrom(typeof(T))))
                return false;
            value = field.ValueAsObject is T t ? t : (T)Convert.ChangeType(field.ValueAsObject, typeof(T));
            return true;
        }

        /// <summary>Sets the value, converted to the field's type; false when there is no such field.</summary>
        public bool Set<T>(string key, T value)
        {
            var field = GetField(key);
            if (field == null)
                return false;
            var current = field.ValueAsObject;
            field.ValueAsObject = current != null && !(value is Color4f) && value is IConvertible ? Convert.ChangeType(value, current.GetType()) : value;
            return true;
        }

        internal IEnumerable<Field> All => fields;
        internal string Text => string.Join(";", fields.Select(f => f.Key + "=" + f.ValueAsObject));
    }
}

namespace Rhino.Render
{
    [Flags]
    public enum CrcRenderHashFlags { Normal = 0, ExcludeLinearWorkflow = 1, ExcludeUnits = 2 }

    public static class ContentUuids
    {
        public static readonly Guid BitmapTextureType = new Guid("3e0f1c52-7f1a-4d3c-9d8e-1a2b3c4d5e01");
        public static readonly Guid GradientTextureType = new Guid("3e0f1c52-7f1a-4d3c-9d8e-1a2b3c4d5e02");
        public static readonly Guid ProjectionChangerTextureType = new Guid("3e0f1c52-7f1a-4d3c-9d8e-1a2b3c4d5e03");
        public static readonly Guid BasicEnvironmentType = new Guid("3e0f1c52-7f1a-4d3c-9d8e-1a2b3c4d5e04");
        public static readonly Guid BasicMaterialType = new Guid("3e0f1c52-7f1a-4d3c-9d8e-1a2b3c4d5e05");
    }

    public class RenderContentType
    {
        static readonly Dictionary<Guid, Type> types = new Dictionary<Guid, Type>
        {
            { ContentUuids.BitmapTextureType, typeof(BitmapTexture) },
            { ContentUuids.GradientTextureType, typeof(GradientTexture) },
            { ContentUuids.ProjectionChangerTextureType, typeof(ProjectionChangerTexture) },
            { ContentUuids.BasicEnvironmentType, typeof(BasicEnvironment) },
            { ContentUuids.BasicMaterialType, typeof(BasicMaterial) },
        };

        internal static readonly List<Type> PlugInTypes = new List<Type>();

        internal static void Register(Type type)
        {
            types[type.GUID] = type;
            PlugInTypes.Add(type);
        }

        public static RenderContent NewContentFromTypeId(Guid typeId) => NewContentFromTypeId(typeId, null);

        public static RenderContent NewContentFromTypeId(Guid typeId, RhinoDoc doc)
        {
            if (!types.TryGetValue(typeId, out var type))
                return null;
            var content = (RenderContent)Activator.CreateInstance(type);
            content.Document = doc;
            return content;
        }
    }

    public abstract class RenderContent : IDisposable
    {
        public enum ChangeContexts { UI, Drop, Program, Ignore, Tree, Undo, FieldInit, Serialize }

        readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        readonly Dictionary<string, RenderContent> children = new Dictionary<string, RenderContent>();
        readonly Dictionary<string, (bool on, double amount)> slots = new Dictionary<string, (bool, double)>();
        readonly List<ICollapsibleSection> sections = new List<ICollapsibleSection>();
        int changeDepth;

        public Guid Id { get; } = Guid.NewGuid();
        public Guid TypeId => GetType().GUID;
        public string Name { get; set; }
        public virtual string TypeName => GetType().Name;
        public virtual string TypeDescription => TypeName;
        public FieldDictionary Fields { get; } = new FieldDictionary();
        public RhinoDoc Document { get; internal set; }
        public RhinoDoc DocumentAssoc => Document;

        /// <summary>Registers every content class of the plug-in's assembly with the host.</summary>
        public static Type[] RegisterContent(Rhino.PlugIns.PlugIn plugin)
        {
            var found = plugin.Assembly.GetTypes().Where(t => typeof(RenderContent).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToArray();
            foreach (var type in found)
                RenderContentType.Register(type);
            return found;
        }

        public static Type[] RegisteredPlugInTypes => RenderContentType.PlugInTypes.ToArray();

        public void BeginChange(ChangeContexts changeContext) => changeDepth++;

        public bool EndChange()
        {
            if (--changeDepth == 0)
                Document?.ContentChanged(this);
            return true;
        }

        /// <summary>Sets the field of that name when there is one, else a plain parameter.</summary>
        public bool SetParameter(string parameterName, object value)
        {
            if (!Fields.Set(parameterName, value))
                parameters[parameterName] = value;
            return true;
        }

        public object GetParameter(string parameterName) => Fields.GetField(parameterName)?.ValueAsObject ?? (parameters.TryGetValue(parameterName, out var v) ? v : null);

        public bool SetChild(RenderContent renderContent, string childSlotName)
        {
            if (renderContent == null)
                children.Remove(childSlotName);
            else
            {
                children[childSlotName] = renderContent;
                renderContent.Document = Document;
            }
            return true;
        }

        public RenderContent FindChild(string childSlotName) => children.TryGetValue(childSlotName, out var c) ? c : null;
        public bool ChildSlotOn(string childSlotName) => slots.TryGetValue(childSlotName, out var s) ? s.on : FindChild(childSlotName) != null;
        public double ChildSlotAmount(string childSlotName) => slots.TryGetValue(childSlotName, out var s) ? s.amount : 100.0;
        public void SetChildSlotOn(string childSlotName, bool bOn, ChangeContexts cc) => slots[childSlotName] = (bOn, ChildSlotAmount(childSlotName));

        public RenderContent MakeCopy()
        {
            var copy = (RenderContent)Activator.CreateInstance(GetType());
            copy.Name = Name;
            copy.Document = Document;
            foreach (var p in parameters)
                copy.parameters[p.Key] = p.Value;
            foreach (var f in Fields.All)
                copy.Fields.Set(f.Key, f.ValueAsObject);
            foreach (var c in children)
                copy.SetChild(c.Value.MakeCopy(), c.Key);
            foreach (var s in slots)
                copy.slots[s.Key] = s.Value;
            return copy;
        }

        /// <summary>
        /// Neither flags nor excludeParameterNames is used here, so every field, parameter, slot
        /// and child goes into the hash. In Rhino the named parameters and the flagged parts are
        /// left out of it.
        /// </summary>
        public uint RenderHashExclude(CrcRenderHashFlags flags, string excludeParameterNames)
        {
            var text = TypeId + "|" + Fields.Text + "|" + string.Join(";", parameters.OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value))
                + "|" + string.Join(";", slots.OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value));
            uint crc = RhinoMath.CRC32(0, System.Text.Encoding.UTF8.GetBytes(text));
            foreach (var c in children.OrderBy(p => p.Key))
                crc = RhinoMath.CRC32(RhinoMath.CRC32(crc, System.Text.Encoding.UTF8.GetBytes(c.Key)), c.Value.RenderHashExclude(flags, excludeParameterNames));
            return crc;
        }

        public uint RenderHash => RenderHashExclude(CrcRenderHashFlags.Normal, "");

        public virtual object GetChildSlotParameter(string contentParameterName, string extraRequirementParameter) => null;

        public virtual bool IsCompatible(Guid renderEngineId) => false;

        protected virtual void OnAddUserInterfaceSections() { }

        protected void AddUserInterfaceSection(ICollapsibleSection section) => sections.Add(section);

        protected void AddAutomaticUserInterfaceSection(string caption, int id) => sections.Add(new AutomaticSection(caption, id));

        /// <summary>What the host does when it opens the content's editor: asks for the sections and hands them the content.</summary>
        public IReadOnlyList<ICollapsibleSection> CallAddUserInterfaceSections()
        {
            sections.Clear();
            OnAddUserInterfaceSections();
            foreach (var section in sections.OfType<EtoCollapsibleSection>())
                section.CallDisplayData(new[] { this });
            return sections.ToArray();
        }

        /// <summary>
        /// Does nothing here; in Rhino, Dispose releases the native content behind the object.
        /// </summary>
        public void Dispose() { }
    }

    public abstract class RenderMaterial : RenderContent
    {
        /// <summary>Fills the simulation with the material's name; derived materials add their values.</summary>
        public virtual void SimulateMaterial(ref Material simulation, RenderTexture.TextureGeneration tg)
        {
            simulation.Name = Name;
        }

        public Material SimulatedMaterial(RenderTexture.TextureGeneration tg)
        {
            var simulation = new Material();
            SimulateMaterial(ref simulation, tg);
            return simulation;
        }

        /// <summary>A material that displays and renders as the given plain material.</summary>
        public static RenderMaterial CreateBasicMaterial(Material material, RhinoDoc doc)
        {
            var basic = new BasicMaterial { Name = material.Name, Document = doc };
            basic.SetParameter("diffuse", new Color4f(material.DiffuseColor));
            basic.SetParameter("emission", new Color4f(material.EmissionColor));
            basic.SetParameter("transparency", material.Transparency);
            basic.SetParameter("ior", material.IndexOfRefraction);
            basic.SetParameter("reflectivity", material.Reflectivity);
            return basic;
        }
    }

    [System.Runtime.InteropServices.Guid("3e0f1c52-7f1a-4d3c-9d8e-1a2b3c4d5e05")]
    class BasicMaterial : RenderMaterial
    {
        public override void SimulateMaterial(ref Material simulation, RenderTexture.TextureGeneration tg)
        {
            base.SimulateMaterial(ref simulation, tg);
            simulation.DiffuseColor = ((Color4f)GetParameter("diffuse")).AsSystemColor();
            simulation.EmissionColor = ((Color4f)GetParameter("emission")).AsSystemColor();
            simulation.Transparency = (double)GetParameter("transparency");
            simulation.IndexOfRefraction = (double)GetParameter("ior");
            simulation.Reflectivity = (double)GetParameter("reflectivity");
        }
    }

    public abstract class TextureEvaluator
    {
        public virtual bool Initialize() => true;
        public abstract Color4f GetColor(Point3d uvw, Vector3d duvwdx, Vector3d duvwdy);
    }

    class FunctionEvaluator : TextureEvaluator
    {
        readonly Func<double, double, Color4f> color;
        public FunctionEvaluator(Func<double, double, Color4f> color) { this.color = color; }
        public override Color4f GetColor(Point3d uvw, Vector3d duvwdx, Vector3d duvwdy) => color(uvw.X, uvw.Y);
    }

    public abstract class RenderTexture : RenderContent
    {
        public enum TextureGeneration { Allow, Disallow, Skip }
        public enum TextureEvaluatorFlags { Normal, DisableFiltering, DisableLocalMapping, DisableAdjustment, DisableProjectionChange }

        public abstract TextureEvaluator CreateEvaluator(TextureEvaluatorFlags evaluatorFlags);

        /// <summary>The texture's own size in pixels; 0 where it has none, as procedural textures.</summary>
        public virtual void PixelSize(out int width, out int height, out int depth)
        {
            width = height = depth = 0;
        }

        /// <summary>
        /// Always false here, whatever the texture is; in Rhino the answer depends on the texture.
        /// </summary>
        public bool IsLinear() => false;

        /// <summary>
        /// tg is not used here. A texture with no "filename" parameter, such as a gradient, gives a
        /// null filename. In Rhino, a procedural texture can be written out as a bitmap when
        /// generation is allowed.
        /// </summary>
        public SimulatedTexture SimulatedTexture(TextureGeneration tg) => new SimulatedTexture { Filename = GetParameter("filename") as string };

        public static RenderTexture NewBitmapTexture(SimulatedTexture texture, RhinoDoc doc)
        {
            var bitmap = (RenderTexture)RenderContentType.NewContentFromTypeId(ContentUuids.BitmapTextureType, doc);
            bitmap.SetParameter("filename", texture.Filename);
            return bitmap;
        }
    }

    /// <summary>Reads uncompressed 24- and 32-bit BMP files, the one image format this stand-in decodes.</summary>
    [System.Runtime.InteropServices.Guid("3e0f1c52-7f1a-4d3c-9d8e-1a2b3c4d5e01")]
    class BitmapTexture : RenderTexture
    {
        Color4f[,] Read()
        {
            var file = GetParameter("filename") as string;
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return null;
            var b = File.ReadAllBytes(file);
            if (b.Length < 54 || b[0] != 'B' || b[1] != 'M' || BitConverter.ToInt32(b, 30) != 0)
                return null;
            int offset = BitConverter.ToInt32(b, 10), w = BitConverter.ToInt32(b, 18), h = BitConverter.ToInt32(b, 22), bpp = BitConverter.ToInt16(b, 28) / 8;
            if (bpp < 3)
                return null;
            int stride = (w * bpp + 3) / 4 * 4;
            var pixels = new Color4f[w, Math.Abs(h)];
            for (int y = 0; y < Math.Abs(h); y++)
                for (int x = 0; x < w; x++)
                {
                    int i = offset + (h > 0 ? y : Math.Abs(h) - 1 - y) * stride + x * bpp;
                    pixels[x, y] = new Color4f(b[i + 2] / 255f, b[i + 1] / 255f, b[i] / 255f, bpp == 4 ? b[i + 3] / 255f : 1f);
                }
            return pixels;
        }

        public override void PixelSize(out int width, out int height, out int depth)
        {
            var pixels = Read();
            width = pixels?.GetLength(0) ?? 0;
            height = pixels?.GetLength(1) ?? 0;
            depth = 0;
        }

        public override TextureEvaluator CreateEvaluator(TextureEvaluatorFlags evaluatorFlags)
        {
            var pixels = Read();
            if (pixels == null)
                return null;
            int w = pixels.GetLength(0), h = pixels.GetLength(1);
            return new FunctionEvaluator((u, v) => pixels[Math.Clamp((int)(u * w), 0, w - 1), Math.Clamp((int)(v * h), 0, h - 1)]);
        }
    }

    /// <summary>Runs from color-two at v = 0 to color-one at v = 1.</summary>
    [System.Runtime.InteropServices.Guid("3e0f1c52-7f1a-4d3c-9d8e-1a2b3c4d5e02")]
    class GradientTexture : RenderTexture
    {
        public override TextureEvaluator CreateEvaluator(TextureEvaluatorFlags evaluatorFlags)
        {
            var one = GetParameter("color-one") as Color4f? ?? Color4f.Black;
            var two = GetParameter("color-two") as Color4f? ?? Color4f.White;
            return new FunctionEvaluator((u, v) => new Color4f((float)(two.R + (one.R - two.R) * v), (float)(two.G + (one.G - two.G) * v),
                (float)(two.B + (one.B - two.B) * v), (float)(two.A + (one.A - two.A) * v)));
        }
    }

    /// <summary>Evaluates its input texture; the projections it is given are kept but map uv as it is.</summary>
    [System.Runtime.InteropServices.Guid("3e0f1c52-7f1a-4d3c-9d8e-1a2b3c4d5e03")]
    class ProjectionChangerTexture : RenderTexture
    {
        public override TextureEvaluator CreateEvaluator(TextureEvaluatorFlags evaluatorFlags) => (FindChild("input-texture") as RenderTexture)?.CreateEvaluator(evaluatorFlags);
    }

    public class SimulatedTexture
    {
        public SimulatedTexture() { }
        public SimulatedTexture(RhinoDoc doc, Texture texture) { Filename = texture.FileName; }
        public string Filename { get; set; }

        public Texture Texture() => new Texture { FileReference = new FileIO.FileReference(Filename, null, FileIO.ContentHash.CreateFromFile(Filename), FileIO.FileReferenceStatus.Unset) };
    }

    public class SimulatedEnvironment
    {
        public enum BackgroundProjections { Planar, Spherical_Map, Emap, Box, Automatic, LightProbe, Hemispherical }

        static readonly string[] names = { "planar", "spherical", "emap", "box", "automatic", "lightprobe", "hemispherical" };

        public Color BackgroundColor { get; set; } = Color.Black;
        public BackgroundProjections BackgroundProjection { get; set; } = BackgroundProjections.Spherical_Map;
        public SimulatedTexture BackgroundImage { get; set; } = new SimulatedTexture();

        public static string StringFromProjection(BackgroundProjections projection) => names[(int)projection];
        public static BackgroundProjections ProjectionFromString(string projection) => (BackgroundProjections)Math.Max(0, Array.IndexOf(names, projection));
    }

    public abstract class RenderEnvironment : RenderContent
    {
        public enum Usage { None, Background, ReflectionAndRefraction, Skylighting, Any }

        public string TextureChildSlotName => "texture";

        public static RenderEnvironment NewBasicEnvironment(SimulatedEnvironment environment)
        {
            var basic = new BasicEnvironment();
            basic.SetParameter("background-color", new Color4f(environment.BackgroundColor));
            basic.SetParameter("background-projection", SimulatedEnvironment.StringFromProjection(environment.BackgroundProjection));
            return basic;
        }

        public SimulatedEnvironment SimulateEnvironment(bool isForDataOnly)
        {
            var color = GetParameter("background-color") as Color4f? ?? Color4f.Black;
            return new SimulatedEnvironment
            {
                BackgroundColor = color.AsSystemColor(),
                BackgroundProjection = SimulatedEnvironment.ProjectionFromString(GetParameter("background-projection") as string ?? "spherical"),
                BackgroundImage = (FindChild(TextureChildSlotName) as RenderTexture)?.SimulatedTexture(RenderTexture.TextureGeneration.Allow) ?? new SimulatedTexture(),
            };
        }
    }

    [System.Runtime.InteropServices.Guid("3e0f1c52-7f1a-4d3c-9d8e-1a2b3c4d5e04")]
    class BasicEnvironment : RenderEnvironment { }
}
