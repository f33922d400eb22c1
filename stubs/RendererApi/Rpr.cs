// Stand-in for the renderer API (class Rpr). The real renderer is a native library that is not
// rebuilt here: this plain replacement only hands out handles, keeps every object it creates with
// the values set on it, keeps frame buffer and image data, and on ContextRender accumulates the
// scene's environment colour into the colour AOV, calling the progress callback as it goes; each
// call takes at least a millisecond.
// No ray tracing is done. Contexts() and Inspect() let the host's part look at what was created.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace RadeonProRender
{
    public static class Rpr
    {
        /// <summary>
        /// These numbers are not the real library's codes, where -1 and -2 stand for other errors.
        /// Compare statuses by name, not by value.
        /// </summary>
        public enum Status { SUCCESS = 0, ERROR_INVALID_OBJECT = -1, ERROR_INVALID_PARAMETER = -2, ERROR_ABORTED = -3 }

        [Flags]
        public enum CreationFlags { ENABLE_GPU0 = 1 << 0, ENABLE_GPU1 = 1 << 1, ENABLE_CPU = 1 << 8, ENABLE_METAL = 1 << 9 }

        public enum ContextInfo
        {
            TRACING_ENABLED = 1, ITERATIONS, PREVIEW, Y_FLIP, MIPMAP_LOD_OFFSET, RENDER_UPDATE_CALLBACK_FUNC,
            MAX_RECURSION, MAX_DEPTH_DIFFUSE, MAX_DEPTH_GLOSSY, MAX_DEPTH_REFRACTION, MAX_DEPTH_SHADOW,
            TEXTURE_COMPRESSION, RAY_CAST_EPISLON,
            LIST_CREATED_CAMERAS = 100, LIST_CREATED_MATERIALNODES, LIST_CREATED_LIGHTS, LIST_CREATED_SHAPES,
            LIST_CREATED_POSTEFFECTS, LIST_CREATED_HETEROVOLUMES, LIST_CREATED_GRIDS, LIST_CREATED_BUFFERS,
            LIST_CREATED_IMAGES, LIST_CREATED_FRAMEBUFFERS, LIST_CREATED_SCENES, LIST_CREATED_CURVES,
            LIST_CREATED_MATERIALSYSTEM, LIST_CREATED_COMPOSITE, LIST_CREATED_LUT,
        }

        public enum Aov { COLOR, DEPTH, DIFFUSE_ALBEDO, SHADING_NORMAL }
        public enum ComponentType : uint { Float32 = 3 }
        public enum FrameBuffer { DATA }
        public enum CameraMode { PERSPECTIVE, ORTHOGRAPHIC }
        public enum ShapeInfo { VISIBILITY_PRIMARY_ONLY_FLAG, VISIBILITY_LIGHT }
        public enum MaterialNodeType { EMISSIVE, UBER, IMAGE_TEXTURE }

        public enum MaterialInput
        {
            COLOR, DATA, BASE_COLOR, METALNESS, ROUGHNESS, SPECULAR, OPACITY, IOR, EMISSION, CLEARCOAT,
            CLEARCOAT_ROUGHNESS, SHEEN, SHEEN_TINT, SUBSURFACE, SUBSURFACE_COLOR, SUBSURFACE_RADIUS,
        }

        /// <summary>The kinds of override an environment light takes.</summary>
        public enum Light : uint { OVERRIDE_REFLECTION = 1, OVERRIDE_REFRACTION, OVERRIDE_BACKGROUND }

        [StructLayout(LayoutKind.Sequential)]
        public struct ImageDesc { public uint Width; public uint Height; public uint Depth; public uint RowPitch; public uint SlicePitch; }
        [StructLayout(LayoutKind.Sequential)]
        public struct ImageFormat { public uint NumComponents; public uint Type; }
        [StructLayout(LayoutKind.Sequential)]
        public struct FrameBufferDesc { public uint FbWidth; public uint FbHeight; }
        [StructLayout(LayoutKind.Sequential)]
        public struct FramebufferFormat { public uint NumComponents; public uint Type; }

        class Obj
        {
            public IntPtr Context;
            public ContextInfo List;
            public Dictionary<string, object> Values = new Dictionary<string, object>();
        }

        static readonly object sync = new object();
        static readonly Dictionary<IntPtr, Obj> objects = new Dictionary<IntPtr, Obj>();
        static readonly List<string> plugins = new List<string>();
        static long nextHandle = 0x1000;

        public static void Check(Status status)
        {
            if (status != Status.SUCCESS)
                throw new Exception("Renderer call failed: " + status);
        }

        static IntPtr Create(IntPtr context, ContextInfo list, out IntPtr handle)
        {
            lock (sync)
            {
                handle = new IntPtr(nextHandle++);
                objects[handle] = new Obj { Context = context, List = list };
                return handle;
            }
        }

        static Obj Get(IntPtr handle)
        {
            lock (sync)
                return objects.TryGetValue(handle, out var obj) ? obj : null;
        }

        static Status Set(IntPtr handle, string key, object value)
        {
            var obj = Get(handle);
            if (obj == null)
                return Status.ERROR_INVALID_OBJECT;
            lock (obj)
                obj.Values[key] = value;
            return Status.SUCCESS;
        }

        static T Value<T>(Obj obj, string key, T fallback)
        {
            lock (obj)
                return obj.Values.TryGetValue(key, out var v) && v is T t ? t : fallback;
        }

        static HashSet<IntPtr> Set(Obj obj, string key)
        {
            lock (obj)
            {
                if (!obj.Values.TryGetValue(key, out var v))
                    obj.Values[key] = v = new HashSet<IntPtr>();
                return (HashSet<IntPtr>)v;
            }
        }

        /// <summary>The contexts that exist now.</summary>
        public static IntPtr[] Contexts()
        {
            lock (sync)
                return objects.Where(p => p.Value.List == 0).Select(p => p.Key).ToArray();
        }

        /// <summary>A copy of the values kept for an object (IntPtr.Zero: the global parameters), null for an unknown handle.</summary>
        public static IReadOnlyDictionary<string, object> Inspect(IntPtr handle)
        {
            var obj = handle == IntPtr.Zero ? global : Get(handle);
            if (obj == null)
                return null;
            lock (obj)
                return obj.Values.ToDictionary(p => p.Key, p => p.Value is HashSet<IntPtr> s ? s.ToArray() : p.Value);
        }

        public static int RegisterPlugin(string path)
        {
            lock (sync)
            {
                plugins.Add(path);
                return plugins.Count - 1;
            }
        }

        /// <summary>
        /// apiVersion is never checked here, while the real call fails when the version does not
        /// match the library.
        /// </summary>
        public static Status CreateContext(uint apiVersion, int[] pluginIds, int pluginCount, CreationFlags flags, IntPtr properties, string cachePath, out IntPtr context)
        {
            context = IntPtr.Zero;
            if (pluginCount < 1 || pluginIds.Take(pluginCount).Any(id => id < 0 || id >= plugins.Count))
                return Status.ERROR_INVALID_PARAMETER;
            Create(IntPtr.Zero, 0, out context);
            var obj = Get(context);
            obj.Values["Flags"] = flags;
            obj.Values["CachePath"] = cachePath;
            // The properties are key/value pairs of 64-bit integers ended by a 0 key.
            for (int i = 0; properties != IntPtr.Zero; i += 2)
            {
                long key = Marshal.ReadInt64(properties, i * 8);
                if (key == 0)
                    break;
                obj.Values["Property" + key] = Marshal.ReadInt64(properties, (i + 1) * 8);
            }
            return Status.SUCCESS;
        }

        public static Status ContextSetActivePlugin(IntPtr context, int plugin) => Set(context, "ActivePlugin", plugin);
        public static Status ContextCreateMaterialSystem(IntPtr context, uint type, out IntPtr system) => Created(context, ContextInfo.LIST_CREATED_MATERIALSYSTEM, out system);
        public static Status ContextCreateScene(IntPtr context, out IntPtr scene) => Created(context, ContextInfo.LIST_CREATED_SCENES, out scene);
        public static Status ContextCreateCamera(IntPtr context, out IntPtr camera) => Created(context, ContextInfo.LIST_CREATED_CAMERAS, out camera);
        public static Status ContextSetScene(IntPtr context, IntPtr scene) => Set(context, "Scene", scene);
        /// <summary>
        /// Here this only checks that the handle exists; the real call also frees memory the
        /// context holds.
        /// </summary>
        public static Status ContextClearMemory(IntPtr context) => Get(context) == null ? Status.ERROR_INVALID_OBJECT : Status.SUCCESS;

        static Status Created(IntPtr context, ContextInfo list, out IntPtr handle)
        {
            handle = IntPtr.Zero;
            if (Get(context) == null)
                return Status.ERROR_INVALID_OBJECT;
            Create(context, list, out handle);
            return Status.SUCCESS;
        }

        public static Status ContextCreatePointLight(IntPtr context, out IntPtr light) => CreatedLight(context, "Point", out light);
        public static Status ContextCreateSpotLight(IntPtr context, out IntPtr light) => CreatedLight(context, "Spot", out light);
        public static Status ContextCreateDirectionalLight(IntPtr context, out IntPtr light) => CreatedLight(context, "Directional", out light);
        public static Status ContextCreateEnvironmentLight(IntPtr context, out IntPtr light) => CreatedLight(context, "Environment", out light);

        static Status CreatedLight(IntPtr context, string kind, out IntPtr light)
        {
            var status = Created(context, ContextInfo.LIST_CREATED_LIGHTS, out light);
            return status == Status.SUCCESS ? Set(light, "Kind", kind) : status;
        }

        public static Status PointLightSetRadiantPower3f(IntPtr light, float r, float g, float b) => Set(light, "RadiantPower", new[] { r, g, b });
        public static Status SpotLightSetRadiantPower3f(IntPtr light, float r, float g, float b) => Set(light, "RadiantPower", new[] { r, g, b });
        public static Status DirectionalLightSetRadiantPower3f(IntPtr light, float r, float g, float b) => Set(light, "RadiantPower", new[] { r, g, b });
        public static Status SpotLightSetConeShape(IntPtr light, float inner, float outer) => Set(light, "Cone", new[] { inner, outer });
        public static Status LightSetTransform(IntPtr light, bool transpose, float[] transform) => Set(light, "Transform", Matrix(transpose, transform));
        public static Status EnvironmentLightSetImage(IntPtr light, IntPtr image) => Set(light, "Image", image);

        public static Status EnvironmentLightSetEnvironmentLightOverride(IntPtr light, uint kind, IntPtr overrideLight)
        {
            var obj = Get(light);
            if (obj == null)
                return Status.ERROR_INVALID_OBJECT;
            lock (obj)
            {
                var overrides = Value(obj, "Overrides", new Dictionary<Light, IntPtr>());
                if (overrideLight == IntPtr.Zero)
                    overrides.Remove((Light)kind);
                else
                    overrides[(Light)kind] = overrideLight;
                obj.Values["Overrides"] = overrides;
            }
            return Status.SUCCESS;
        }

        static float[] Matrix(bool transpose, float[] m)
        {
            var copy = (float[])m.Clone();
            if (transpose)
                for (int r = 0; r < 4; r++)
                    for (int c = 0; c < 4; c++)
                        copy[r * 4 + c] = m[c * 4 + r];
            return copy;
        }

        /// <summary>
        /// Makes a mesh shape: three floats a vertex and a normal, two a texture coordinate, one
        /// index array shared by all three, and the vertex count of each face.
        /// </summary>
        public static Status ContextCreateMesh(IntPtr context, float[] vertices, float[] normals, float[] texcoords, int[] indices, int[] faceVertexCounts, out IntPtr shape)
        {
            if (indices.Length != faceVertexCounts.Sum() || indices.Any(i => i < 0 || i * 3 >= vertices.Length))
            {
                shape = IntPtr.Zero;
                return Status.ERROR_INVALID_PARAMETER;
            }
            var status = Created(context, ContextInfo.LIST_CREATED_SHAPES, out shape);
            Set(shape, "Vertices", vertices);
            Set(shape, "Normals", normals);
            Set(shape, "TexCoords", texcoords);
            Set(shape, "Indices", indices);
            Set(shape, "FaceVertexCounts", faceVertexCounts);
            return status;
        }

        public static Status ContextCreateInstance(IntPtr context, IntPtr baseShape, out IntPtr instance)
        {
            instance = IntPtr.Zero;
            if (Get(baseShape) == null)
                return Status.ERROR_INVALID_OBJECT;
            var status = Created(context, ContextInfo.LIST_CREATED_SHAPES, out instance);
            return status == Status.SUCCESS ? Set(instance, "BaseShape", baseShape) : status;
        }

        public static Status ShapeSetTransform(IntPtr shape, bool transpose, float[] transform) => Set(shape, "Transform", Matrix(transpose, transform));
        public static Status ShapeSetMaterial(IntPtr shape, IntPtr material) => Set(shape, "Material", material);
        public static Status ShapeSetDisplacementMaterial(IntPtr shape, IntPtr material) => Set(shape, "DisplacementMaterial", material);
        public static Status ShapeSetDisplacementScale(IntPtr shape, float min, float max) => Set(shape, "DisplacementScale", new[] { min, max });
        public static Status ShapeSetShadowCatcher(IntPtr shape, bool shadowCatcher) => Set(shape, "ShadowCatcher", shadowCatcher);
        public static Status ShapeSetVisibilityFlag(IntPtr shape, ShapeInfo flag, bool visible) => Set(shape, flag.ToString(), visible);

        public static Status SceneAttachShape(IntPtr scene, IntPtr shape) => Attach(scene, "Shapes", shape, true);
        public static Status SceneDetachShape(IntPtr scene, IntPtr shape) => Attach(scene, "Shapes", shape, false);
        public static Status SceneAttachLight(IntPtr scene, IntPtr light) => Attach(scene, "Lights", light, true);
        public static Status SceneDetachLight(IntPtr scene, IntPtr light) => Attach(scene, "Lights", light, false);
        public static Status SceneSetCamera(IntPtr scene, IntPtr camera) => Set(scene, "Camera", camera);
        public static Status SceneSetEnvironmentLight(IntPtr scene, IntPtr light) => Set(scene, "EnvironmentLight", light);

        static Status Attach(IntPtr scene, string key, IntPtr item, bool attach)
        {
            var obj = Get(scene);
            if (obj == null || Get(item) == null)
                return Status.ERROR_INVALID_OBJECT;
            var set = Set(obj, key);
            lock (obj)
            {
                if (attach)
                    set.Add(item);
                else
                    set.Remove(item);
            }
            return Status.SUCCESS;
        }

        public static Status CameraLookAt(IntPtr camera, float px, float py, float pz, float tx, float ty, float tz, float ux, float uy, float uz) => Set(camera, "LookAt", new[] { px, py, pz, tx, ty, tz, ux, uy, uz });
        public static Status CameraSetMode(IntPtr camera, CameraMode mode) => Set(camera, "Mode", mode);
        public static Status CameraSetFocalLength(IntPtr camera, float length) => Set(camera, "FocalLength", length);
        public static Status CameraSetSensorSize(IntPtr camera, float width, float height) => Set(camera, "SensorSize", new[] { width, height });
        public static Status CameraSetOrthoWidth(IntPtr camera, float width) => Set(camera, "OrthoWidth", width);
        public static Status CameraSetOrthoHeight(IntPtr camera, float height) => Set(camera, "OrthoHeight", height);
        public static Status CameraSetNearPlane(IntPtr camera, float near) => Set(camera, "Near", near);
        public static Status CameraSetFarPlane(IntPtr camera, float far) => Set(camera, "Far", far);

        public static Status MaterialSystemCreateNode(IntPtr materialSystem, MaterialNodeType type, out IntPtr node)
        {
            var system = Get(materialSystem);
            node = IntPtr.Zero;
            if (system == null)
                return Status.ERROR_INVALID_OBJECT;
            Create(system.Context, ContextInfo.LIST_CREATED_MATERIALNODES, out node);
            return Set(node, "Type", type);
        }

        public static Status MaterialNodeSetInputFByKey(IntPtr node, MaterialInput input, float x, float y, float z, float w) => Set(node, input.ToString(), new[] { x, y, z, w });
        public static Status MaterialNodeSetInputNByKey(IntPtr node, MaterialInput input, IntPtr inputNode) => Get(inputNode) == null ? Status.ERROR_INVALID_OBJECT : Set(node, input.ToString(), inputNode);
        public static Status MaterialNodeSetInputImageDataByKey(IntPtr node, MaterialInput input, IntPtr image) => Get(image) == null ? Status.ERROR_INVALID_OBJECT : Set(node, input.ToString(), image);

        /// <summary>
        /// Only float32 components are accepted here; the real library also takes 8-bit and
        /// half-float data.
        /// </summary>
        public static Status ContextCreateImage(IntPtr context, ImageFormat format, IntPtr desc, IntPtr data, out IntPtr image)
        {
            var d = Marshal.PtrToStructure<ImageDesc>(desc);
            image = IntPtr.Zero;
            if (format.Type != (uint)ComponentType.Float32 || d.RowPitch < d.Width * format.NumComponents * 4)
                return Status.ERROR_INVALID_PARAMETER;
            var pixels = new float[d.Width * d.Height * format.NumComponents];
            for (int row = 0; row < d.Height; row++)
                Marshal.Copy(data + (int)(row * d.RowPitch), pixels, (int)(row * d.Width * format.NumComponents), (int)(d.Width * format.NumComponents));
            var status = Created(context, ContextInfo.LIST_CREATED_IMAGES, out image);
            Set(image, "Width", (int)d.Width);
            Set(image, "Height", (int)d.Height);
            Set(image, "Components", (int)format.NumComponents);
            Set(image, "Data", pixels);
            // Each component value is weighted by NumComponents / pixels.Length, which is 1 over
            // the pixel count, so the sum is the average of the first three channels. For example,
            // with 2 pixels of 4 components each, the weight is 4 / 8 = 0.5. ContextRender adds
            // this mean as the environment colour.
            var mean = new float[3];
            for (int p = 0; p < pixels.Length; p += (int)format.NumComponents)
                for (int c = 0; c < Math.Min(3, format.NumComponents); c++)
                    mean[c] += pixels[p + c] * format.NumComponents / pixels.Length;
            Set(image, "Mean", mean);
            return status;
        }

        public static Status ContextCreateFrameBuffer(IntPtr context, FramebufferFormat format, IntPtr desc, out IntPtr frameBuffer)
        {
            var d = Marshal.PtrToStructure<FrameBufferDesc>(desc);
            var status = Created(context, ContextInfo.LIST_CREATED_FRAMEBUFFERS, out frameBuffer);
            Set(frameBuffer, "Width", (int)d.FbWidth);
            Set(frameBuffer, "Height", (int)d.FbHeight);
            Set(frameBuffer, "Data", new float[d.FbWidth * d.FbHeight * format.NumComponents]);
            return status;
        }

        public static Status FrameBufferClear(IntPtr frameBuffer)
        {
            var obj = Get(frameBuffer);
            if (obj == null)
                return Status.ERROR_INVALID_OBJECT;
            var data = Value<float[]>(obj, "Data", null);
            lock (data)
                Array.Clear(data);
            return Status.SUCCESS;
        }

        /// <summary>
        /// info is never read: every query copies the pixel data. The real library answers the
        /// format and description queries with those structures instead.
        /// </summary>
        public static Status FrameBufferGetInfo(IntPtr frameBuffer, FrameBuffer info, long size, IntPtr data, out long sizeRet)
        {
            sizeRet = 0;
            var obj = Get(frameBuffer);
            if (obj == null)
                return Status.ERROR_INVALID_OBJECT;
            var pixels = Value<float[]>(obj, "Data", null);
            sizeRet = pixels.LongLength * 4;
            if (data != IntPtr.Zero)
                lock (pixels)
                    Marshal.Copy(pixels, 0, data, (int)Math.Min(pixels.LongLength, size / 4));
            return Status.SUCCESS;
        }

        /// <summary>Divides the accumulated colour by the sample count kept in alpha.</summary>
        public static Status ContextResolveFrameBuffer(IntPtr context, IntPtr source, IntPtr destination, bool normalize)
        {
            var src = Get(source);
            var dst = Get(destination);
            if (src == null || dst == null)
                return Status.ERROR_INVALID_OBJECT;
            var from = Value<float[]>(src, "Data", null);
            var to = Value<float[]>(dst, "Data", null);
            lock (from)
                lock (to)
                    for (int i = 0; i + 3 < Math.Min(from.Length, to.Length); i += 4)
                    {
                        // Alpha holds the number of passes that ContextRender added, so dividing
                        // by it averages them. For example, 3 passes of 0.2 leave 0.6 with an
                        // alpha of 3, which resolves to 0.2 and an alpha of 1. With normalize
                        // false, or an alpha of 0, the values are copied unchanged.
                        float w = normalize && from[i + 3] > 0 ? from[i + 3] : 1;
                        for (int c = 0; c < 4; c++)
                            to[i + c] = from[i + c] / w;
                    }
            return Status.SUCCESS;
        }

        public static Status ContextSetAOV(IntPtr context, Aov aov, IntPtr frameBuffer) => Get(frameBuffer) == null ? Status.ERROR_INVALID_OBJECT : Set(context, "Aov" + aov, frameBuffer);
        public static Status ContextSetCuttingPlane(IntPtr context, int index, float a, float b, float c, float d) => Set(context, "CuttingPlane" + index, new[] { a, b, c, d });

        public static Status ContextSetParameterByKey1u(IntPtr context, ContextInfo key, uint value) => context == IntPtr.Zero ? Global(key, value) : Set(context, key.ToString(), value);
        public static Status ContextSetParameterByKey1f(IntPtr context, ContextInfo key, float value) => Set(context, key.ToString(), value);
        public static Status ContextSetParameterByKeyPtr(IntPtr context, ContextInfo key, IntPtr value) => Set(context, key.ToString(), value);

        static readonly Obj global = new Obj();

        static Status Global(ContextInfo key, uint value)
        {
            lock (global)
                global.Values[key.ToString()] = value;
            return Status.SUCCESS;
        }

        public static Status ContextAbortRender(IntPtr context) => Set(context, "Abort", true);

        /// <summary>
        /// Renders ITERATIONS passes (1 when unset): each adds the colour of the scene's environment
        /// image, or black, to the colour AOV with a weight of 1 in alpha. Reports progress through the
        /// callback after each pass and stops early when aborted.
        /// </summary>
        public static Status ContextRender(IntPtr context)
        {
            var ctx = Get(context);
            if (ctx == null)
                return Status.ERROR_INVALID_OBJECT;
            Set(context, "Abort", false);
            int iterations = (int)Value(ctx, ContextInfo.ITERATIONS.ToString(), 1u);
            var callbackPtr = Value(ctx, ContextInfo.RENDER_UPDATE_CALLBACK_FUNC.ToString(), IntPtr.Zero);
            var colour = Get(Value(ctx, "Aov" + Aov.COLOR, IntPtr.Zero));
            var sample = EnvironmentColour(Get(Value(ctx, "Scene", IntPtr.Zero)));
            // A render call takes time, as a real one does.
            System.Threading.Thread.Sleep(1);
            for (int i = 0; i < iterations; i++)
            {
                if (Value(ctx, "Abort", false))
                    return Status.ERROR_ABORTED;
                if (colour != null)
                {
                    var data = Value<float[]>(colour, "Data", null);
                    lock (data)
                        for (int p = 0; p < data.Length; p += 4)
                        {
                            data[p] += sample[0];
                            data[p + 1] += sample[1];
                            data[p + 2] += sample[2];
                            data[p + 3] += 1;
                        }
                }
                // The second argument is always IntPtr.Zero here. The real library passes the data
                // pointer set with the context's update-callback data parameter.
                if (callbackPtr != IntPtr.Zero)
                    unsafe
                    {
                        ((delegate* unmanaged<float, IntPtr, void>)callbackPtr)((i + 1) / (float)iterations, IntPtr.Zero);
                    }
            }
            return Status.SUCCESS;
        }

        static float[] EnvironmentColour(Obj scene)
        {
            var light = scene == null ? null : Get(Value(scene, "EnvironmentLight", IntPtr.Zero));
            var image = light == null ? null : Get(Value(light, "Image", IntPtr.Zero));
            return image == null ? new float[3] : Value<float[]>(image, "Mean", null);
        }

        public static Status ContextGetInfo(IntPtr context, ContextInfo info, long size, IntPtr data, out long sizeRet)
        {
            IntPtr[] list;
            lock (sync)
                list = objects.Where(p => p.Value.Context == context && p.Value.List == info && context != IntPtr.Zero).Select(p => p.Key).ToArray();
            sizeRet = list.Length * IntPtr.Size;
            if (data != IntPtr.Zero)
            {
                if (size < sizeRet)
                    return Status.ERROR_INVALID_PARAMETER;
                for (int i = 0; i < list.Length; i++)
                    Marshal.WriteIntPtr(data, i * IntPtr.Size, list[i]);
            }
            return Status.SUCCESS;
        }

        /// <summary>Deletes the object and detaches it from every scene that holds it.</summary>
        public static Status ObjectDelete(ref IntPtr handle)
        {
            // Only scenes are cleaned up. A deleted handle that other objects still hold, such as
            // a shape's material, stays in their values.
            Obj[] scenes;
            var deleted = handle;
            lock (sync)
            {
                if (!objects.Remove(handle))
                    return Status.ERROR_INVALID_OBJECT;
                scenes = objects.Values.Where(o => o.List == ContextInfo.LIST_CREATED_SCENES).ToArray();
            }
            foreach (var scene in scenes)
                lock (scene)
                {
                    foreach (var set in scene.Values.Values.OfType<HashSet<IntPtr>>())
                        set.Remove(deleted);
                    foreach (var key in scene.Values.Where(p => p.Value is IntPtr h && h == deleted).Select(p => p.Key).ToList())
                        scene.Values.Remove(key);
                }
            handle = IntPtr.Zero;
            return Status.SUCCESS;
        }
    }
}
