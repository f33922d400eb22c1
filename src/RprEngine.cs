/*
 * Runs a Radeon ProRender render for a Rhino document and copies the result into a Rhino
 * RenderWindow. The constructor sets up the change queue and the window channels. Initialize then
 * creates the native context, material system, scene and frame buffers, and asks the change queue
 * to build the world. The Add/Delete/Update methods mirror meshes, instances, lights, materials,
 * textures, clipping planes, the ground plane, environments and the camera into that scene.
 * StartRenderThread runs Run (the render loop) and Display (which repaints when the native
 * progress callback sets hasUpdate) as two tasks that share CurrentPass, cancel, Paused and the
 * pixel arrays. StopRenderThread cancels both tasks and waits for them, and Clean releases every
 * native handle in dependency order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.Collections;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.PlugIns;
using Rhino.Render;
using ChangeQueue = Rhino.Render.ChangeQueue;
using Color = Rhino.Display.Color4f;
using Timer = System.Diagnostics.Stopwatch;

namespace ProRender
{
    /// <summary>
    /// Owns every native handle it creates and frees them in Clean. Derived classes change its
    /// behaviour through the protected virtual hooks (quality, device flags, quick feedback, thread
    /// count, callback support).
    /// </summary>
    internal class RprEngine : IDisposable
    {
        /// <summary>
        /// GetRenderQuality casts the stored integer straight to this enum. UpdateRenderSettings
        /// passes non-Ultra values to the context as their numbers, so the numbering matters. Ultra
        /// is the only value that enables the AOV buffers, displacement, shadow catchers and the
        /// progress callback.
        /// </summary>
        public enum RenderQuality
        {
            Low = 0,
            Medium = 1,
            High = 2,
            Ultra = 3
        }

        /// <summary>
        /// Initialize flattens a list of these into a zero-terminated array of longs, one flag
        /// followed by its value, and passes it to CreateContext.
        /// </summary>
        public struct ContextCreationFlagData
        {
            public long flag;
            public long value;
        }

        /// <summary>
        /// Passed unchanged as the API version argument of both CreateContext calls in Initialize.
        /// </summary>
        private const uint RprApiVersion = 2097683u;
        /// <summary>
        /// GetCreationData sends this key and the next one only when the hybrid low-memory setting
        /// is on and Quality is not Ultra.
        /// </summary>
        private const long LowMemoryVertexFlag = 5634L;
        private const long LowMemoryAccFlag = 5633L;
        /// <summary>
        /// GetCreationData sends this key only for CPU devices in Ultra quality, with the value
        /// from GetEngineThreads.
        /// </summary>
        private const long CpuThreadLimitFlag = 310L;
        /// <summary>
        /// UpdateRenderSettings sets this context key only when both the engine quality and the
        /// quality in the settings are non-Ultra.
        /// </summary>
        private const RadeonProRender.Rpr.ContextInfo PbrBrdfSamplingTypeKey = (RadeonProRender.Rpr.ContextInfo)4097;

        /// <summary>
        /// Creates no native objects. The context, scene and frame buffers wait until Initialize,
        /// so the change queue and window are ready before anything is rendered.
        /// </summary>
        public RprEngine(RhinoDoc doc, ViewInfo info, RenderWindow renderWindow, bool update)
        {
            Doc = doc;
            // The queue receives this engine and the update flag, and Initialize later asks it to
            // CreateWorld once the scene exists.
            changeQueue = new RprChangeQueue(ProRenderPlugIn.Instance.Id, Doc.RuntimeSerialNumber, info, null, this, update);
            RenderWindow = renderWindow;
            // These three channels are registered up front so FillRenderWindow can open them by
            // name. FillRenderWindow still checks each opened channel for null.
            RenderWindow.AddChannel(RenderWindow.StandardChannels.DistanceFromCamera);
            RenderWindow.AddChannel(RenderWindow.StandardChannels.AlbedoRGB);
            RenderWindow.AddChannel(RenderWindow.StandardChannels.NormalXYZ);
            // RenderSize is taken from the window here, and Initialize passes it to
            // CreateFrameBuffer, so the native buffers and the pixel arrays match the window's
            // pixel count.
            RenderSize = RenderWindow.Size();
            RenderWindow.AddWireframeChannel(doc, info.Viewport, RenderSize, new Rectangle(0, 0, RenderSize.Width, RenderSize.Height));
            // Overwrites the field's 512 default. For example, the Good antialias level gives 500
            // passes.
            MaxPasses = PassesFromAntialiasLevel(doc.RenderSettings.AntialiasLevel);
        }

        /// <summary>
        /// Leaves Doc, the change queue and RenderWindow unset. Initialize calls
        /// changeQueue.CreateWorld and Run writes to RenderWindow, so a derived class using this
        /// constructor has to supply them itself.
        /// </summary>
        protected RprEngine()
        {
        }

        /// <summary>
        /// ApplyLinearWorflow copies into this instance instead of replacing it, so material
        /// factories holding the reference see the new values.
        /// </summary>
        public LinearWorkflow Workflow { get; private set; } = new LinearWorkflow();
        public RhinoDoc Doc { get; private set; }

        protected RprChangeQueue changeQueue;

        /// <summary>
        /// Native progress callback, registered only in callback mode. Progress is the fraction of
        /// the current ContextRender call, whose iteration count is numPasses, and activePasses is
        /// the base. For example, activePasses 18, numPasses 16 and Progress 0.5 give CurrentPass
        /// 18 + 8 = 26.
        /// </summary>
        private void UpdateRenderWindowCallback(float Progress, IntPtr data)
        {
            // While IsQuickFeedback is true only the final report (Progress 1) counts, so partial
            // progress of the single-iteration calls is ignored.
            if (!IsQuickFeedback || Progress == 1.0f)
            {
                CurrentPass = activePasses + RprUtilities.IntegerRound(Progress * numPasses);
                // Display polls this flag and repaints the window, so in callback mode the render
                // loop never fills the window itself.
                hasUpdate = true;
            }
        }

        /// <summary>
        /// Handles collected here stay alive until Clean deletes them, and the list does not check
        /// for duplicates.
        /// </summary>
        public void AddGarbage(IntPtr garbage)
        {
            garbageBin.Add(garbage);
        }

        /// <summary>
        /// Keeps the delegate reachable for as long as native code holds the function pointer made
        /// from it, so the garbage collector does not collect it.
        /// </summary>
        private UpdateCallbackDelegate RenderWindowCallback;
        /// <summary>
        /// Keyed by the document object id. AddMesh ignores an id that is already present instead
        /// of rebuilding it.
        /// </summary>
        private Dictionary<Guid, RprMesh> meshesMap = new Dictionary<Guid, RprMesh>();
        /// <summary>
        /// Keyed by change-queue material id and filled lazily by GetMaterial. The cache does not
        /// record the bake flag a material was built with.
        /// </summary>
        private Dictionary<uint, MaterialData> materialsMap = new Dictionary<uint, MaterialData>();

        /// <summary>
        /// Pairs a native material with the factory that built it. Dispose forwards only to the
        /// factory.
        /// </summary>
        public class MaterialData : IDisposable
        {
            public MaterialData(IntPtr material, RprMaterialFactory factory, RprEngine engine)
            {
                this.material = material;
                Factory = factory;
                this.engine = engine;
            }

            public RprMaterialFactory Factory { get; private set; }

            /// <summary>
            /// Goes up once per ApplyMaterialToShape and down once per ReleaseMaterial. Reaching
            /// zero does not free anything.
            /// </summary>
            private int referenceCount;

            private RprEngine engine;

            /// <summary>
            /// Always sets the surface material. In Ultra quality it also sets the factory's
            /// displacement map with a symmetric scale range and the shadow-catcher flag, so other
            /// qualities get no displacement.
            /// </summary>
            public void ApplyMaterialToShape(IntPtr shape)
            {
                referenceCount++;
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ShapeSetMaterial(shape, material));

                if (engine.Quality == RenderQuality.Ultra)
                {
                    RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ShapeSetDisplacementMaterial(shape, Factory.NodeDisplacementMap));
                    float displacementWeight = Factory.DisplacementWeight;
                    // The range is centred on zero. For example, a weight of 0.2 gives a
                    // displacement scale from -0.2 to 0.2.
                    RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ShapeSetDisplacementScale(shape, -displacementWeight, displacementWeight));
                    SetShadowCatcher(shape, Factory.IsShadowCatcher);
                }
            }

            public void ReleaseMaterial()
            {
                referenceCount--;
            }

            public void Dispose()
            {
                Factory.Dispose();
            }

            /// <summary>
            /// Static so AddGroundPlane can turn a shape into a shadow catcher without creating a
            /// MaterialData.
            /// </summary>
            internal static void SetShadowCatcher(IntPtr shape, bool isShadowCatcher)
            {
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ShapeSetShadowCatcher(shape, isShadowCatcher));
            }

            private IntPtr material = IntPtr.Zero;
        }

        /// <summary>
        /// MaterialId 0 means no material was applied. DeleteGroundPlane relies on this to skip the
        /// release.
        /// </summary>
        private class GroundPlane
        {
            public IntPtr Shape = IntPtr.Zero;
            public uint MaterialId;
        }

        private GroundPlane groundPlane = new GroundPlane();

        /// <summary>
        /// RefCount starts at 1 in CollectImage, rises in GetTexture and falls in ReleaseTexture.
        /// Clean deletes every image whatever its count.
        /// </summary>
        private class TextureData
        {
            public IntPtr Image = IntPtr.Zero;
            public int RefCount;
        }

        /// <summary>
        /// Keyed by texture CRC. CollectImage uses Dictionary.Add, so registering the same CRC
        /// twice throws ArgumentException.
        /// </summary>
        private Dictionary<uint, TextureData> texturesMap = new Dictionary<uint, TextureData>();

        private Dictionary<Guid, LightData> lightsMap = new Dictionary<Guid, LightData>();
        /// <summary>
        /// Wraps a light handle. IsShape records whether it is an emissive mesh (rectangular and
        /// linear lights) or a native light, because the two are detached from the scene with
        /// different calls.
        /// </summary>
        private class LightData : IDisposable
        {

            public LightData(RprEngine engine, IntPtr light, bool isShape)
            {
                this.engine = engine;
                LightPtr = light;
                IsShape = isShape;
            }

            /// <summary>
            /// Detaches from the engine's scene before deleting, so it has to run while the scene
            /// handle is still valid, as Clean arranges.
            /// </summary>
            public void Dispose()
            {
                if (IsShape)
                {
                    RadeonProRender.Rpr.Check(RadeonProRender.Rpr.SceneDetachShape(engine.Scene, LightPtr));
                }
                else
                {
                    RadeonProRender.Rpr.Check(RadeonProRender.Rpr.SceneDetachLight(engine.Scene, LightPtr));
                }

                RadeonProRender.Rpr.ObjectDelete(ref LightPtr);
                engine = null;
            }

            public IntPtr LightPtr = IntPtr.Zero;
            public bool IsShape;
            private RprEngine engine;
        }

        /// <summary>
        /// Protected so derived engines can reach the context directly. It stays zero until
        /// Initialize and returns to zero after Clean.
        /// </summary>
        protected IntPtr context = IntPtr.Zero;

        private IntPtr scene = IntPtr.Zero;

        private IntPtr materialSystem = IntPtr.Zero;
        /// <summary>
        /// Each AOV has a raw buffer that the context writes to and a "Normalized" buffer. In Ultra
        /// quality FillRenderWindow resolves the raw buffer into the normalized one before reading
        /// it. Outside Ultra only frameBuffer is bound and read.
        /// </summary>
        private IntPtr frameBuffer = IntPtr.Zero;
        private IntPtr frameBufferNormalized = IntPtr.Zero;
        private IntPtr depthBuffer = IntPtr.Zero;
        private IntPtr depthBufferNormalized = IntPtr.Zero;
        private IntPtr albedoBuffer = IntPtr.Zero;
        private IntPtr albedoBufferNormalized = IntPtr.Zero;
        private IntPtr normalBuffer = IntPtr.Zero;
        private IntPtr normalBufferNormalized = IntPtr.Zero;

        /// <summary>
        /// Tells CreateFrameBuffer whether to create the buffers fresh, only clear them, or destroy
        /// and recreate them for a new size.
        /// </summary>
        private bool frameBuffersCreated;
        /// <summary>
        /// Created the first time UpdateCamera runs and attached to the scene at that point.
        /// </summary>
        private IntPtr camera = IntPtr.Zero;
        private List<IntPtr> garbageBin = new List<IntPtr>();
        /// <summary>
        /// Only ever incremented, so each new clipping plane id gets the next slot and removed
        /// slots are not reused. For example, planes A and B get 0 and 1, and after A is removed a
        /// new plane C gets 2.
        /// </summary>
        private int clippingPlaneCounter;
        /// <summary>
        /// Created in Initialize and set to null in Clean. The environment methods do nothing while
        /// it is null.
        /// </summary>
        private RprEnvironmentHandler environmentHandler;

        public IntPtr Context
        {
            get { return context; }
        }

        public IntPtr Scene
        {
            get { return scene; }
        }

        public IntPtr MaterialSystem
        {
            get { return materialSystem; }
        }

        /// <summary>
        /// Set only after Initialize has finished creating everything, and cleared at the end of
        /// Clean. StartRenderThread requires it.
        /// </summary>
        public bool Initialized { get; private set; }
        /// <summary>
        /// Set by Initialize when plugin registration or context creation fails, and by Run when
        /// rendering ends. Run clears it when it starts.
        /// </summary>
        public bool Done { get; private set; }
        protected RenderWindow RenderWindow { get; set; }

        private class ClippingPlaneHolder
        {
            public int index;
        }

        private Dictionary<Guid, ClippingPlaneHolder> clippingPlanes = new Dictionary<Guid, ClippingPlaneHolder>();

        /// <summary>
        /// Written both by Run and by the native progress callback, and read by the loop condition
        /// and the progress text.
        /// </summary>
        public int CurrentPass { get; private set; }
        /// <summary>
        /// True from StartRenderThread until the end of Run. Display loops while it is true, and
        /// AddLight refuses changes during that time.
        /// </summary>
        public bool IsRendering { get; private set; }
        protected Size RenderSize { get; set; }

        public bool Paused { get; protected set; }

        /// <summary>
        /// Only acts when the state changes. Pausing in callback mode aborts the ContextRender call
        /// in progress so Run reaches its pause wait quickly. Unpausing lets that wait end on its
        /// next 10 ms check.
        /// </summary>
        public void Pause(bool Pause)
        {
            if (Pause != Paused)
            {
                Paused = Pause;
                if (Paused && UseCallback)
                {
                    RadeonProRender.Rpr.ContextAbortRender(Context);
                }
            }
        }

        /// <summary>
        /// Number of iterations in each ContextRender call: 1 during quick feedback, then
        /// renderPasses, and finally whatever is left before MaxPasses.
        /// </summary>
        private int numPasses = 1;
        /// <summary>
        /// Initialize replaces the default with the plugin's ContextIterations setting.
        /// </summary>
        private int renderPasses = RprDataConstants.ContextIterationsDefault;
        /// <summary>
        /// Public and overwritten by the constructor from the antialias level. Run stops once
        /// CurrentPass reaches it.
        /// </summary>
        public int MaxPasses = 512;
        public bool IsCompilingKernels { get; private set; } = true;
        /// <summary>
        /// Reads Ultra until Initialize replaces it with GetRenderQuality. Almost every branch in
        /// the engine tests it.
        /// </summary>
        public RenderQuality Quality { get; private set; } = RenderQuality.Ultra;

        /// <summary>
        /// Set by StopRendering and cleared by StartRenderThread. Run checks it after every render
        /// call, and Display checks it on every loop.
        /// </summary>
        private bool cancel;

        /// <summary>
        /// Signature of the native progress callback: a progress fraction and an opaque data
        /// pointer.
        /// </summary>
        public delegate void UpdateCallbackDelegate(float Progress, IntPtr data);
        /// <summary>
        /// Recomputed after every render call in Run. While it is true the progress callback
        /// reports only completed calls.
        /// </summary>
        bool IsQuickFeedback = true;

        /// <summary>
        /// Passes below this count use single-iteration calls. With the default of 2, passes 0 and
        /// 1 are quick feedback and batching starts once CurrentPass reaches 2.
        /// </summary>
        protected virtual int GetQuickFeedbackThreshold()
        {
            return 2;
        }

        protected virtual RenderQuality GetRenderQuality()
        {
            // The stored integer is cast without a range check, so a value outside 0 to 3 becomes
            // an unnamed RenderQuality.
            return (RenderQuality)Doc.RenderSettings.UserDictionary.GetInteger(RprDataConstants.RenderQuality, RprDataConstants.RenderQualityDefault);
        }

        /// <summary>
        /// Device 0 selects CPU. Any other device number is reused directly as the creation-flag
        /// bits, and Initialize later ORs the Metal flag in.
        /// </summary>
        protected virtual RadeonProRender.Rpr.CreationFlags GetDeviceFlags()
        {
            int deviceNumber = GetDeviceFromSettings();

            if (deviceNumber == 0)
                return RadeonProRender.Rpr.CreationFlags.ENABLE_CPU;

            return (RadeonProRender.Rpr.CreationFlags)deviceNumber;
        }

        /// <summary>
        /// When overridden to return true in Ultra quality, Run renders one preview iteration at
        /// ViewResponsiveness before the main loop.
        /// </summary>
        protected virtual bool UseQuickFeedback()
        {
            return false;
        }

        /// <summary>
        /// Will have different values depending on delivery mode
        /// </summary>
        /// <returns></returns>
        public virtual uint ViewSharpness()
        {
            // Run writes this as the PREVIEW context parameter before its main loop in Ultra
            // quality.
            return 0;
        }

        /// <summary>
        /// Will have different values depending on delivery mode
        /// </summary>
        /// <returns></returns>
        public virtual uint ViewResponsiveness()
        {
            // Used as the PREVIEW context parameter only for the single quick-feedback iteration
            // at the start of Run.
            return 0;
        }

        /// <summary>
        /// Falls back to RprDeviceHelper's default only when the setting key is missing. A stored
        /// value is returned without checking it against the device list.
        /// </summary>
        public int GetDeviceFromSettings()
        {
            ReadOnlyCollection<KeyValuePair<string, int>> deviceList = RprDeviceHelper.DeviceList;
            if (!ProRenderPlugIn.Instance.Settings.Keys.Contains(RprDataConstants.RenderDevice))
                return RprDeviceHelper.GetDefaultDevice(deviceList);

            return ProRenderPlugIn.Instance.Settings.GetInteger(RprDataConstants.RenderDevice);
        }

        /// <summary>
        /// Returns true at once if already initialized. The order is: quality, tracing, device
        /// flags, GPU check, plugin registration, context, material system and scene, render state,
        /// environment handler, world, frame buffers. Registration or context failure sets Done and
        /// returns false. The hybrid-without-GPU case returns false before anything is created.
        /// </summary>
        public bool Initialize()
        {
            if (Initialized)
                return true;
            // Read first because GetCreationData, the GPU check and the per-quality context
            // parameters all branch on it.
            Quality = GetRenderQuality();

            if (ProRenderPlugIn.Instance.ProRenderTraceEnabled)
            {
                // Set with a zero context handle before any context exists, so tracing applies to
                // the context created below.
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetParameterByKey1u(IntPtr.Zero, RadeonProRender.Rpr.ContextInfo.TRACING_ENABLED, 1u));
            }
            else
            {
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetParameterByKey1u(IntPtr.Zero, RadeonProRender.Rpr.ContextInfo.TRACING_ENABLED, 0u));
            }

            RadeonProRender.Rpr.CreationFlags deviceFlags = GetDeviceFlags();
            deviceFlags = deviceFlags | RadeonProRender.Rpr.CreationFlags.ENABLE_METAL;

            string location = Path.GetDirectoryName(ProRenderPlugIn.Instance.Assembly.Location);

            // The plugin library is expected next to the plugin assembly.
            string pluginPath = Path.Combine(location, "libNorthstar64.dylib");

            // Any non-Ultra quality uses the hybrid path, which is refused on CPU-only device
            // flags before any plugin is registered.
            if (Quality != RenderQuality.Ultra && !RprDeviceHelper.IsUsingGPU(deviceFlags))
            {
                RhinoApp.WriteLine("Hybrid rendering requires using a GPU");
                return false;
            }

            // The kernel cache folder lives beside the assembly and is created on first use. The
            // path passed on ends in a separator.
            string cacheDirectory = Path.Combine(location, $"Cache{Path.DirectorySeparatorChar}");
            if (!Directory.Exists(cacheDirectory))
            {
                Directory.CreateDirectory(cacheDirectory);
            }
            // Only one plugin is registered, and -1 from RegisterPlugin is treated as failure.
            int[] plugins = { RadeonProRender.Rpr.RegisterPlugin(pluginPath)};
            if (plugins[0] == -1)
            {
                RhinoApp.WriteLine("Unable to register: {0}", location);
                Done = true;
                return false;
            }

            var cpu = (deviceFlags & RadeonProRender.Rpr.CreationFlags.ENABLE_CPU) != 0;
            var contextCreationFlagDataList = GetCreationData(cpu);

            // The flag/value pairs are flattened and zero-terminated. For example, hybrid low
            // memory gives [LowMemoryVertexFlag, size, LowMemoryAccFlag, size, 0]. The array is
            // pinned so its address stays valid during CreateContext and is freed right after.
            if (contextCreationFlagDataList.Count != 0)
            {
                var list = new List<long>();
                foreach (var contextCreationFlags in contextCreationFlagDataList)
                {
                    list.Add(contextCreationFlags.flag);
                    list.Add(contextCreationFlags.value);
                }
                list.Add(0);
                GCHandle handle = GCHandle.Alloc(list.ToArray(), GCHandleType.Pinned);
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.CreateContext(RprApiVersion, plugins, 1, deviceFlags, handle.AddrOfPinnedObject(), cacheDirectory, out context));

                handle.Free();
            }
            else
            {
                // With no creation flags a null pointer is passed instead of an array holding only
                // the terminator.
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.CreateContext(RprApiVersion, plugins, 1, deviceFlags, IntPtr.Zero, cacheDirectory, out context));
            }

            // A zero handle after CreateContext is reported per quality, because hybrid modes fail
            // this way on unsupported hardware.
            if (context == IntPtr.Zero)
            {
                if (Quality == RenderQuality.Ultra)
                    RhinoApp.WriteLine("Error creating ProRender context");
                else
                    RhinoApp.WriteLine("Hardware not supported for full spectrum rendering");
                Done = true;
                return false;
            }

            // The material system and the scene are created only after the plugin is active, and
            // the scene is made current so objects added later land in it.
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetActivePlugin(context, plugins[0]));
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextCreateMaterialSystem(context, 0, out materialSystem));

            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextCreateScene(context, out scene));
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetScene(context, scene));
            // Hybrid modes get a vertical flip, and Ultra gets the mipmap offset instead, so the
            // two qualities never share these parameters.
            if (Quality != RenderQuality.Ultra)
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetParameterByKey1u(context, RadeonProRender.Rpr.ContextInfo.Y_FLIP, 1));

            if (Quality == RenderQuality.Ultra)
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetParameterByKey1f(Context, RadeonProRender.Rpr.ContextInfo.MIPMAP_LOD_OFFSET, -64.0f));

            // Initialized is set before CreateWorld so anything the queue triggers sees a usable
            // engine, and the pass counters start at zero.
            Initialized = true;
            CurrentPass = 0;
            activePasses = 0;
            renderPasses = ProRenderPlugIn.Instance.Settings.GetInteger(RprDataConstants.ContextIterations, RprDataConstants.ContextIterationsDefault);
            environmentHandler = new RprEnvironmentHandler(this);
            // The world is built only after the scene, material system and environment handler
            // exist.
            changeQueue.CreateWorld();
            // First call, so frameBuffersCreated is false and the buffers are created at
            // RenderSize.
            CreateFrameBuffer(RenderSize);
            // The progress callback is used only in Ultra quality and only when the derived mode
            // allows it. Otherwise Run fills the window itself after each pass.
            UseCallback = Quality == RenderQuality.Ultra && ModeSupportsCallback;
            return true;
        }

        /// <summary>
        /// Returns an empty list when no extra context parameters apply, and Initialize then passes
        /// a null pointer instead of an array.
        /// </summary>
        private List<ContextCreationFlagData> GetCreationData(bool cpu)
        {
            var list = new List<ContextCreationFlagData>();

            if (ProRenderPlugIn.Instance.Settings.GetBool(RprDataConstants.HybridLowMemory, RprDataConstants.HybridLowMemoryDefault) && Quality != RenderQuality.Ultra)
            {
                list.Add(new ContextCreationFlagData { flag = LowMemoryVertexFlag, value = RprDataConstants.LowMemoryVertexMemorySizeAddress() });
                list.Add(new ContextCreationFlagData { flag = LowMemoryAccFlag, value = RprDataConstants.LowMemoryAccMemorySizeAddress() });
            }

            // The thread-limit pair is added only for CPU devices in Ultra quality.
            if (cpu)
            {
                if (Quality == RenderQuality.Ultra)
                {
                    // CPU rendering should use all threads on the computer
                    list.Add(new ContextCreationFlagData { flag = CpuThreadLimitFlag, value = GetEngineThreads() });
                }
            }

            return list;
        }

        /// <summary>
        /// Derived engines can override this to use a different thread count from the settings.
        /// </summary>
        protected virtual int GetEngineThreads()
        {
            return RprDeviceHelper.GetThreadsFromSettings();
        }
        /// <summary>
        /// callbackAdded makes repeated calls with the same argument do nothing. Removing the
        /// callback passes a null pointer, while the delegate stays in RenderWindowCallback.
        /// </summary>
        private void AddRenderCallback(bool add)
        {
            if (add && !callbackAdded)
            {
                RenderWindowCallback = UpdateRenderWindowCallback;
                IntPtr callbackPtr = Marshal.GetFunctionPointerForDelegate(RenderWindowCallback);
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetParameterByKeyPtr(Context, RadeonProRender.Rpr.ContextInfo.RENDER_UPDATE_CALLBACK_FUNC,
                    callbackPtr));

                callbackAdded = true;
            }
            else if (!add && callbackAdded)
            {
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetParameterByKeyPtr(Context, RadeonProRender.Rpr.ContextInfo.RENDER_UPDATE_CALLBACK_FUNC,
                    IntPtr.Zero));
                callbackAdded = false;
            }
        }

        /// <summary>
        /// Replaces any existing ground plane with a large square mesh at the queue's altitude. The
        /// texture offset, rotation and scale are applied through a plane mapping. Shadow-only
        /// planes in Ultra quality become shadow catchers with no material, so MaterialId stays 0.
        /// Otherwise the material is fetched without baking and its id is recorded for release.
        /// </summary>
        public void AddGroundPlane(ChangeQueue.GroundPlane changeQueueGroundPlane)
        {
            DeleteGroundPlane();
            double altitude = changeQueueGroundPlane.Altitude;
            Point3d origin = new Point3d(0, 0, altitude);
            Plane plane = new Plane(origin, Vector3d.ZAxis);


            // A span of -10000 to 10000 split into 100 faces per side makes each face 200 units
            // wide.
            Interval range = new Interval(-10000, 10000);
            Interval range2 = new Interval(-10000, 10000);
            Mesh planeMesh = Mesh.CreateFromPlane(plane, range, range2, 100, 100);
            // Merges coincident vertices whose normals differ by less than 0.1 radians, so the
            // grid becomes one connected surface.
            planeMesh.Weld(0.1);

            Transform textureTransform = Transform.Identity;
            Transform offsetTransform =
                Transform.Translation(new Vector3d(changeQueueGroundPlane.TextureOffset.X,
                                                     changeQueueGroundPlane.TextureOffset.Y,
                                                     0));
            // Products apply right to left to a point, so the final transform scales first, then
            // rotates, then offsets.
            textureTransform *= offsetTransform;

            Transform rotationTransform =
                Transform.Rotation(RhinoMath.ToRadians(changeQueueGroundPlane.TextureRotation), origin);
            textureTransform *= rotationTransform;

            Vector2d scaleXY = changeQueueGroundPlane.TextureScale;
            Transform scaleTransform = Transform.Scale(plane, scaleXY.X, scaleXY.Y, 1);
            textureTransform *= scaleTransform;

            Interval normalizedRange = new Interval(0, 1);
            // If no mapping is produced the mesh keeps its default texture coordinates.
            TextureMapping textureMapping = TextureMapping.CreatePlaneMapping(plane, normalizedRange, normalizedRange, normalizedRange);
            if (textureMapping != null)
            {
                planeMesh.SetTextureCoordinates(textureMapping, textureTransform, false);
                // The mapped coordinates are also cached on the mesh under the same mapping and
                // transform.
                planeMesh.SetCachedTextureCoordinates(textureMapping, ref textureTransform);
            }
            RprMeshConverter converter = new RprMeshConverter(planeMesh);
            
            groundPlane.Shape = converter.CreateMesh(context);
            // Shadow-only is honoured only in Ultra quality. In other qualities the plane gets its
            // material instead.
            if (changeQueueGroundPlane.IsShadowOnly && Quality == RenderQuality.Ultra)
            {
                MaterialData.SetShadowCatcher(groundPlane.Shape, true);
            }
            else
            {
                // bake is false here. Because the cache ignores the flag, a material first built
                // with baking is returned as is.
                MaterialData material = GetMaterial(changeQueueGroundPlane.MaterialId, false);
                if (material != null)
                {
                    material.ApplyMaterialToShape(groundPlane.Shape);
                    groundPlane.MaterialId = changeQueueGroundPlane.MaterialId;
                }
            }
            // Attached in both branches, after the material or shadow flag has been set.
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.SceneAttachShape(scene, groundPlane.Shape));
        }

        /// <summary>
        /// Does nothing when there is no plane. Otherwise it detaches, releases the material
        /// reference if one was taken, deletes the shape and zeroes both fields so the next
        /// AddGroundPlane starts clean.
        /// </summary>
        public void DeleteGroundPlane()
        {
            if(groundPlane.Shape == IntPtr.Zero)
                return;

            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.SceneDetachShape(scene, groundPlane.Shape));
            if(groundPlane.MaterialId != 0)
            {
                ReleaseMaterial(groundPlane.MaterialId);
            }
            RadeonProRender.Rpr.ObjectDelete(ref groundPlane.Shape);
            groundPlane.Shape = IntPtr.Zero;
            groundPlane.MaterialId = 0;
        }

        /// <summary>
        /// Unknown ids are ignored. The material stays in materialsMap, and only its reference
        /// count changes.
        /// </summary>
        public void ReleaseMaterial(uint materialId)
        {
            MaterialData materialData = null;
            if(materialsMap.TryGetValue(materialId, out materialData))
            {
                materialData.ReleaseMaterial();
            }
        }

        /// <summary>
        /// Runs on the render task. It resets the pass counters and buffers, optionally renders one
        /// quick preview, clears again and loops until CurrentPass reaches MaxPasses or cancel is
        /// set. Without the callback each call adds numPasses and fills the window here. With the
        /// callback the native progress report moves CurrentPass and Display does the filling.
        /// </summary>
        public void Run()
        {
            Done = false;
            IsQuickFeedback = true;

            CurrentPass = 0;
            ClearFrameBuffers();

            if (Quality == RenderQuality.Ultra && UseQuickFeedback())
            {
                // The callback is removed for the preview so the single iteration does not change
                // CurrentPass or set hasUpdate.
                AddRenderCallback(false);
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetParameterByKey1u(context, RadeonProRender.Rpr.ContextInfo.ITERATIONS, 1));
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetParameterByKey1u(Context, RadeonProRender.Rpr.ContextInfo.PREVIEW, ViewResponsiveness()));
                RadeonProRender.Rpr.ContextRender(context);
                // CurrentPass stays at 1 after the preview, so the main loop starts counting from
                // there.
                CurrentPass = 1;
                Thread.Sleep(10);
                FillRenderWindow();
                PostRenderWindowFill();
            }

            if (Quality == RenderQuality.Ultra)
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetParameterByKey1u(Context, RadeonProRender.Rpr.ContextInfo.PREVIEW, ViewSharpness()));

            // The preview's accumulation is discarded. The window keeps showing the preview until
            // the first fill of the main loop.
            activePasses = 0;
            ClearFrameBuffers();

            Timer timer = new Timer();
            timer.Start();

            // If a stop came in before this point the loop is skipped, but the window is still
            // ended as completed below.
            if (!cancel)
            {
                numPasses = 1;
                if (UseCallback)
                    AddRenderCallback(true);
                // In callback mode with MaxPasses 50, renderPasses 16 and threshold 2, CurrentPass
                // goes 1, 2, 18, 34, 50. The last batch is clamped, and the loop ends when
                // CurrentPass reaches 50.
                while (CurrentPass < MaxPasses)
                {
                    RadeonProRender.Rpr.ContextRender(context);

                    // Evaluated after the render call, using the CurrentPass the callback may have
                    // just updated.
                    IsQuickFeedback = CurrentPass < GetQuickFeedbackThreshold();
                    
                    if (!UseCallback)
                    {
                        // Without the callback each call counts as numPasses, which stays 1, so
                        // MaxPasses calls are made and each one is shown.
                        CurrentPass += numPasses;
                        FillRenderWindow();
                        PostRenderWindowFill();
                    }
                    else if (UseCallback)
                    {
                        // activePasses is the number of iterations already submitted, and it is
                        // the base the progress callback adds to.
                        activePasses += numPasses;
                        if (!IsQuickFeedback)
                        {
                            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetParameterByKey1u(context, RadeonProRender.Rpr.ContextInfo.ITERATIONS, (uint)renderPasses));
                            numPasses = renderPasses;
                        }

                        // Clamps the last batch so the total lands on MaxPasses. For example, at
                        // CurrentPass 40 of 50 with 16 iterations per call, ITERATIONS becomes 10.
                        int remainingPasses = MaxPasses - CurrentPass;
                        if (remainingPasses < numPasses)
                        {
                            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetParameterByKey1u(context, RadeonProRender.Rpr.ContextInfo.ITERATIONS, (uint)remainingPasses));
                            numPasses = remainingPasses;
                        }
                    }
                    // Checked after each render call. In callback mode StopRendering also aborts
                    // the call in progress, so this is reached quickly.
                    if (cancel)
                        break;

                    // Waits here while paused, checking every 10 ms. StopRendering clears Paused
                    // so this wait cannot hold up a stop.
                    while (Paused)
                    {
                        Thread.Sleep(10);
                    }
                }
            }

            Thread.Sleep(10);
            // Shows the final pass count with full progress and ends the render as completed, even
            // after a cancel.
            RenderWindow.SetProgress(string.Format("{0} / {1}", CurrentPass, MaxPasses), 1.0f);
            timer.Stop();
            RenderWindow.EndAsyncRender(RenderWindow.RenderSuccessCode.Completed);
            // Clearing IsRendering ends the Display loop, and Done tells callers the loop has
            // finished.
            IsRendering = false;
            Done = true;
        }


        /// <summary>
        /// Runs on the display task. Only the native progress callback sets hasUpdate, so in
        /// non-callback mode this loop draws nothing. It ends when cancel is set or Run clears
        /// IsRendering.
        /// </summary>
        private void Display()
        {
            while (!cancel && IsRendering)
            {
                // if updated pixels then FillRenderWindow
                if (hasUpdate)
                {
                    // Cleared before the fill, so pixels flagged during the fill are shown next time.
                    hasUpdate = false;
                    FillRenderWindow();
                    PostRenderWindowFill();
                }
                while (Paused)
                {
                    Thread.Sleep(10);
                }
            }

        }

        /// <summary>
        /// Hook for derived engines, called after every window fill from both Run and Display.
        /// </summary>
        protected virtual void PostRenderWindowFill()
        {
        }
        /// <summary>
        /// Does not wait. It sets the flags and, in callback mode, aborts the native render in
        /// progress. StopRenderThread is the call that waits for the tasks.
        /// </summary>
        public void StopRendering()
        {
            cancel = true;
            Paused = false;
            if (UseCallback)
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextAbortRender(Context));
        }

        /// <summary>
        /// Ignored while rendering. It removes any existing entry for the light id, then returns
        /// early for disabled lights, so disabling a light deletes it. Spot, directional and point
        /// lights become native lights. Rectangular and linear lights become emissive meshes. The
        /// colour passed to the renderer is the diffuse colour combined with the intensity.
        /// </summary>
        public void AddLight(Light light, ChangeQueue.Light queueLight)
        {
            if (IsRendering)
                return;

            DeleteLight(light);

            if (!light.IsEnabled)
                return;

            // Default transform used by point lights. The spot and directional branches replace it
            // with a transform built from the light's direction.
            Transform transform = Transform.Translation(new Vector3d(light.Location));
            float intensity = (float)light.Intensity;
            Color color = RprUtilities.MultiplyColor(new Color(light.Diffuse), intensity);
            IntPtr lightPtr = IntPtr.Zero;
            bool lightIsShape = false;
            if (light.IsSpotLight)
            {
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextCreateSpotLight(context, out lightPtr));
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.SpotLightSetRadiantPower3f(lightPtr, color.R, color.G, color.B));

                // The inner cone is the spot angle scaled by the hotspot. For example, 0.5 rad
                // with hotspot 0.8 gives an inner angle of 0.4 rad and an outer angle of 0.5 rad.
                double innerAngle = (light.SpotAngleRadians * light.HotSpot);
                double outerAngle = (light.SpotAngleRadians);

                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.SpotLightSetConeShape(lightPtr, (float)innerAngle, (float)outerAngle));
                transform = RprUtilities.DirectionalTransform(light.Location, light.Direction);
            }
            else if (light.IsDirectionalLight)
            {
                // Camera-based directional lights are converted to world space through the queue's
                // current view before the native light is built.
                if(light.LightStyle == LightStyle.CameraDirectional && queueLight != null)
                {
                    Rhino.DocObjects.ViewInfo cameraViewInfo = changeQueue.GetQueueView();
                    ChangeQueue.ChangeQueue.ConvertCameraBasedLightToWorld(changeQueue, queueLight, cameraViewInfo);
                }
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextCreateDirectionalLight(context, out lightPtr));
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.DirectionalLightSetRadiantPower3f(lightPtr, color.R, color.G, color.B));

                transform = RprUtilities.DirectionalTransform(light.Location, light.Direction);
            }
            else if (light.IsRectangularLight)
            {
                // Half extents of the rectangle. For example, a width vector of length 4 gives the
                // range -2 to 2.
                double width = light.Width.Length / 2;
                double length = light.Length.Length / 2;

                // Location is one corner, so adding half of each edge vector gives the rectangle's
                // centre, and the symmetric ranges then cover the whole rectangle.
                Point3d corner = light.Location + light.Width / 2 + light.Length / 2;
                Plane plane = new Plane(corner, light.Width, light.Length);
                Interval range = new Interval(-width, width);
                Interval range2 = new Interval(-length, length);
                // A single face is enough for a flat emitter.
                Mesh planeMesh = Mesh.CreateFromPlane(plane, range, range2, 1, 1);
                RprMeshConverter converter = new RprMeshConverter(planeMesh);
                IntPtr shape = converter.CreateMesh(context);
                if (shape != IntPtr.Zero)
                {
                    RadeonProRender.Rpr.Check(RadeonProRender.Rpr.SceneAttachShape(scene, shape));

                    // The emissive node goes into garbageBin, so it is deleted only in Clean, not
                    // when the light is deleted.
                    IntPtr colorNode = RprMaterialFactory.CreateNode(materialSystem, RadeonProRender.Rpr.MaterialNodeType.EMISSIVE);
                    garbageBin.Add(colorNode);
                    RadeonProRender.Rpr.Check(RadeonProRender.Rpr.MaterialNodeSetInputFByKey(colorNode, RadeonProRender.Rpr.MaterialInput.COLOR, color.R, color.G, color.B, color.A));

                    RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ShapeSetMaterial(shape, colorNode));
                    // Both visibility flags are turned off for the emitter mesh.
                    RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ShapeSetVisibilityFlag(shape, RadeonProRender.Rpr.ShapeInfo.VISIBILITY_PRIMARY_ONLY_FLAG, false));
                    RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ShapeSetVisibilityFlag(shape, RadeonProRender.Rpr.ShapeInfo.VISIBILITY_LIGHT, false));

                    lightsMap.Add(light.Id, new LightData(this, shape, true));
                }
                // Returns before LightSetTransform because the mesh was built directly at its
                // world position.
                return;
            }
            else if (light.IsLinearLight)
            {
                // A cylinder along the light direction, with radius equal to the width vector's
                // length and height equal to the length vector's length, divided into 1 segment by
                // 16 around.
                Plane plane = new Plane(light.Location, light.Direction);
                Circle circle = new Circle(plane, light.Width.Length);

                RprMeshConverter converter = new RprMeshConverter(Mesh.CreateFromCylinder(new Cylinder(circle, light.Length.Length), 1, 16));
                IntPtr shape = converter.CreateMesh(context);
                if (shape != IntPtr.Zero)
                {
                    RadeonProRender.Rpr.Check(RadeonProRender.Rpr.SceneAttachShape(scene, shape));

                    IntPtr colorNode = RprMaterialFactory.CreateNode(materialSystem, RadeonProRender.Rpr.MaterialNodeType.EMISSIVE);
                    // Like the rectangular case, this node lives until Clean.
                    garbageBin.Add(colorNode);
                    RadeonProRender.Rpr.Check(RadeonProRender.Rpr.MaterialNodeSetInputFByKey(colorNode, RadeonProRender.Rpr.MaterialInput.COLOR, color.R, color.G, color.B, color.A));

                    RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ShapeSetMaterial(shape, colorNode));
                    RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ShapeSetVisibilityFlag(shape, RadeonProRender.Rpr.ShapeInfo.VISIBILITY_PRIMARY_ONLY_FLAG, false));
                    RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ShapeSetVisibilityFlag(shape, RadeonProRender.Rpr.ShapeInfo.VISIBILITY_LIGHT, false));

                    lightsMap.Add(light.Id, new LightData(this, shape, true));
                }
                return;
            }
            else
            {
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextCreatePointLight(context, out lightPtr));
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.PointLightSetRadiantPower3f(lightPtr, color.R, color.G, color.B));
            }
            // Shared by the spot, directional and point branches. The shape branches returned
            // earlier.
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.LightSetTransform(lightPtr, true, transform.ToFloatArray(true)));
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.SceneAttachLight(scene, lightPtr));

            // lightIsShape is still false here because only native lights reach this line.
            lightsMap.Add(light.Id, new LightData(this, lightPtr, lightIsShape));

        }

        /// <summary>
        /// Registers an image under its CRC with one reference. A second call with the same CRC
        /// throws from Dictionary.Add.
        /// </summary>
        public void CollectImage(uint textureCrc, IntPtr image)
        {
            TextureData data = new TextureData();
            data.Image = image;
            data.RefCount = 1;
            texturesMap.Add(textureCrc, data);
        }

        /// <summary>
        /// Unknown ids do nothing. Dispose detaches and deletes the native object before the entry
        /// is removed.
        /// </summary>
        public void DeleteLight(Light light)
        {
            LightData data = null;
            if (lightsMap.TryGetValue(light.Id, out data))
            {
                data.Dispose();
                lightsMap.Remove(light.Id);
            }
        }

        /// <summary>
        /// Copies the settings, pushes them into every cached material factory, then asks the queue
        /// to reapply environments so they pick up the new workflow too.
        /// </summary>
        public void ApplyLinearWorflow(LinearWorkflow linearWorkflow)
        {
            Workflow.CopyFrom(linearWorkflow);
            UpdateWorkflowInShaders();
            changeQueue.ReapplyEnvironments();
        }

        private void UpdateWorkflowInShaders()
        {
            foreach(KeyValuePair<uint, MaterialData> materialPair in materialsMap)
            {
                materialPair.Value.Factory.ApplyLinearWorkflow(Workflow);
            }
        }

        /// <summary>
        /// Copies the colour buffer, and in Ultra quality the depth, albedo and normal AOVs, into
        /// the window. In Ultra quality each raw buffer is first resolved into its normalized twin,
        /// and the colour comes from the normalized buffer. In other qualities the raw colour
        /// buffer is read directly. The progress text is updated and the window invalidated at the
        /// end.
        /// </summary>
        private void FillRenderWindow()
        {
            IntPtr fb = IntPtr.Zero;

            if (Quality == RenderQuality.Ultra)
            {
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextResolveFrameBuffer(context, frameBuffer, frameBufferNormalized, true));
                fb = frameBufferNormalized;
            }
            else
            {
                fb = frameBuffer;
            }

            // The byte count is pixels × 4 components × 4 bytes. For example, 800×600 gives
            // 7,680,000 bytes, which fits the 1,920,000-float pixelValues array.
            long sizeofPixelValues = (RenderSize.Width * RenderSize.Height) * 4 * 4;
            int totalPixelValues = RenderSize.Width * RenderSize.Height;

            // The array is pinned so the native read and the PixelBuffer both use a fixed address.
            // It is released only after the channel has copied the values.
            GCHandle handle = GCHandle.Alloc(pixelValues, GCHandleType.Pinned);
            long ret_size = 0;
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.FrameBufferGetInfo(fb, RadeonProRender.Rpr.FrameBuffer.DATA, sizeofPixelValues, handle.AddrOfPinnedObject(), out ret_size));
            using (var ch = RenderWindow.OpenChannel(Rhino.Render.RenderWindow.StandardChannels.RGBA))
            {
                var pb = new Rhino.Render.PixelBuffer(handle.AddrOfPinnedObject());
                ch.SetValues(new Rectangle(0,0, RenderSize.Width, RenderSize.Height), RenderSize, pb);
            }
            handle.Free();

            if (Quality == RenderQuality.Ultra)
            {
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextResolveFrameBuffer(context, depthBuffer, depthBufferNormalized, true));
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextResolveFrameBuffer(context, albedoBuffer, albedoBufferNormalized, true));
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextResolveFrameBuffer(context, normalBuffer, normalBufferNormalized, true));

                // All three arrays are pinned before reading and freed only after the channels
                // below have been written.
                GCHandle depthHandle = GCHandle.Alloc(depthValues, GCHandleType.Pinned);
                GCHandle albedoHandle = GCHandle.Alloc(albedoValues, GCHandleType.Pinned);
                GCHandle normalHandle = GCHandle.Alloc(normalValuesXYZW, GCHandleType.Pinned);

                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.FrameBufferGetInfo(depthBufferNormalized, RadeonProRender.Rpr.FrameBuffer.DATA, sizeofPixelValues, depthHandle.AddrOfPinnedObject(), out ret_size));
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.FrameBufferGetInfo(albedoBufferNormalized, RadeonProRender.Rpr.FrameBuffer.DATA, sizeofPixelValues, albedoHandle.AddrOfPinnedObject(), out ret_size));
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.FrameBufferGetInfo(normalBufferNormalized, RadeonProRender.Rpr.FrameBuffer.DATA, sizeofPixelValues, normalHandle.AddrOfPinnedObject(), out ret_size));

                using (var normalChannel = RenderWindow.OpenChannel(Rhino.Render.RenderWindow.StandardChannels.NormalXYZ))
                using (var albedoChannel = RenderWindow.OpenChannel(Rhino.Render.RenderWindow.StandardChannels.AlbedoRGB))
                using (var depthChannel = RenderWindow.OpenChannel(Rhino.Render.RenderWindow.StandardChannels.DistanceFromCamera))
                {
                    // Each index writes only its own slots, so the parallel loop needs no locking.
                    // Depth keeps the first component and albedo drops alpha. Normals map 0 to 1
                    // onto -1 to 1, so 0.75 becomes 0.5 and 0.5 becomes 0.
                    Parallel.For(0, totalPixelValues, (index) =>
                    {
                        int rgbaIndex = index * 4;
                        singleChannelDepthValues[index] = depthValues[rgbaIndex + 0];

                        int rgbIndex = index * 3;
                        albedoValuesRGB[rgbIndex + 0] = albedoValues[rgbaIndex + 0];
                        albedoValuesRGB[rgbIndex + 1] = albedoValues[rgbaIndex + 1];
                        albedoValuesRGB[rgbIndex + 2] = albedoValues[rgbaIndex + 2];

                        normalValuesXYZ[rgbIndex + 0] = (normalValuesXYZW[rgbaIndex + 0] * 2f) - 1f;
                        normalValuesXYZ[rgbIndex + 1] = (normalValuesXYZW[rgbaIndex + 1] * 2f) - 1f;
                        normalValuesXYZ[rgbIndex + 2] = (normalValuesXYZW[rgbaIndex + 2] * 2f) - 1f;
                    });


                    // A channel that cannot be opened is skipped without affecting the others.
                    if (depthChannel != null)
                    {
                        GCHandle depthHandle2 = GCHandle.Alloc(singleChannelDepthValues, GCHandleType.Pinned);
                        var pixelBuffer = new Rhino.Render.PixelBuffer(depthHandle2.AddrOfPinnedObject());
                        depthChannel.SetValues(new Rectangle(0, 0, RenderSize.Width, RenderSize.Height), RenderSize, pixelBuffer);
                        depthHandle2.Free();
                    }

                    if (albedoChannel != null)
                    {
                        GCHandle albedoHandle2 = GCHandle.Alloc(albedoValuesRGB, GCHandleType.Pinned);
                        var pixelBuffer = new Rhino.Render.PixelBuffer(albedoHandle2.AddrOfPinnedObject());
                        albedoChannel.SetValues(new Rectangle(0, 0, RenderSize.Width, RenderSize.Height), RenderSize, pixelBuffer);
                        albedoHandle2.Free();
                    }

                    if (normalChannel != null)
                    {
                        GCHandle normalHandle2 = GCHandle.Alloc(normalValuesXYZ, GCHandleType.Pinned);
                        var pixelBuffer = new Rhino.Render.PixelBuffer(normalHandle2.AddrOfPinnedObject());
                        normalChannel.SetValues(new Rectangle(0, 0, RenderSize.Width, RenderSize.Height), RenderSize, pixelBuffer);
                        normalHandle2.Free();
                    }
                }

                depthHandle.Free();
                albedoHandle.Free();
                normalHandle.Free();
            }
            // Progress is CurrentPass over MaxPasses. For example, 250 of 500 gives 0.5.
            RenderWindow.SetProgress(string.Format("{0} / {1}", CurrentPass, MaxPasses), ((float)CurrentPass / MaxPasses));
            RenderWindow.Invalidate();
        }

        /// <summary>
        /// An id already in the map is left unchanged, so updating geometry means DeleteMesh first.
        /// The mesh is kept only when CreateMesh reports success.
        /// </summary>
        public void AddMesh(Guid objectId, Mesh[] meshes, ChangeQueue.Mesh mesh)
        {
            RprMesh rprMesh = null;
            if (meshesMap.TryGetValue(objectId, out rprMesh))
            {
                return;
            }
            rprMesh = new RprMesh(objectId, this);
            if (rprMesh.CreateMesh(mesh, meshes))
            {
                meshesMap.Add(objectId, rprMesh);
            }
        }

        public void DeleteMesh(Guid meshId)
        {
            RprMesh rprMesh = null;
            if (meshesMap.TryGetValue(meshId, out rprMesh))
            {
                rprMesh.Dispose();
                meshesMap.Remove(meshId);
            }
        }

        /// <summary>
        /// A known plane id keeps its slot and only its equation is rewritten. A new id takes the
        /// next counter value. The four equation coefficients are sent only when exactly four are
        /// returned.
        /// </summary>
        public void AddClippingPlane(ChangeQueue.ClippingPlane clippingPlane)
        {
            ClippingPlaneHolder holder;
            if (!clippingPlanes.TryGetValue(clippingPlane.Id, out holder))
            {
                holder = new ClippingPlaneHolder { index = clippingPlaneCounter++ };
                clippingPlanes.Add(clippingPlane.Id, holder);
            }
            var planeEquation = clippingPlane.Plane.GetPlaneEquation();
            if (planeEquation.Length == 4)
            {
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetCuttingPlane(context, holder.index, (float)planeEquation[0], (float)planeEquation[1], (float)planeEquation[2], (float)planeEquation[3]));
            }
        }

        /// <summary>
        /// Disables the slot by writing zero coefficients. Unknown ids are ignored.
        /// </summary>
        public void RemoveClippingPlane(Guid planeId)
        {
            ClippingPlaneHolder holder;
            if (clippingPlanes.TryGetValue(planeId, out holder))
            {
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetCuttingPlane(context, holder.index, 0, 0, 0, 0));
                clippingPlanes.Remove(planeId);
            }
        }

        /// <summary>
        /// Has three paths. The first call creates the buffers. A repeat call at the same size only
        /// clears them. A different size updates RenderSize, resizes the window and destroys the
        /// old buffers before recreating all eight buffers and the CPU-side arrays.
        /// </summary>
        protected void CreateFrameBuffer(Size size)
        {
            if (frameBuffersCreated)
            {
                // On the first call this comparison is skipped, so RenderSize is left as the
                // caller's value.
                if (size != RenderSize)
                {
                    RenderSize = size;
                    RenderWindow.SetSize(size);
                    DestroyFrameBuffers();
                }
                else
                {
                    ClearFrameBuffers();
                    return;
                }
            }

            RadeonProRender.Rpr.FrameBufferDesc frameBufferDesc;
            frameBufferDesc.FbWidth = (uint)size.Width;
            frameBufferDesc.FbHeight = (uint)size.Height;

            RadeonProRender.Rpr.FramebufferFormat frameBufferFormat;
            frameBufferFormat.NumComponents = 4;
            frameBufferFormat.Type = 3;

            // The description struct is pinned once, and the same address describes all eight
            // buffers.
            GCHandle handle = GCHandle.Alloc(frameBufferDesc, GCHandleType.Pinned);

            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextCreateFrameBuffer(context, frameBufferFormat, handle.AddrOfPinnedObject(), out frameBuffer));
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextCreateFrameBuffer(context, frameBufferFormat, handle.AddrOfPinnedObject(), out frameBufferNormalized));
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextCreateFrameBuffer(context, frameBufferFormat, handle.AddrOfPinnedObject(), out depthBuffer));
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextCreateFrameBuffer(context, frameBufferFormat, handle.AddrOfPinnedObject(), out depthBufferNormalized));
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextCreateFrameBuffer(context, frameBufferFormat, handle.AddrOfPinnedObject(), out albedoBuffer));
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextCreateFrameBuffer(context, frameBufferFormat, handle.AddrOfPinnedObject(), out albedoBufferNormalized));
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextCreateFrameBuffer(context, frameBufferFormat, handle.AddrOfPinnedObject(), out normalBuffer));
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextCreateFrameBuffer(context, frameBufferFormat, handle.AddrOfPinnedObject(), out normalBufferNormalized));
            handle.Free();

            // Only the raw buffers are bound as AOVs. The normalized ones only receive resolved
            // data.
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetAOV(context, RadeonProRender.Rpr.Aov.COLOR, frameBuffer));
            if (Quality == RenderQuality.Ultra)
            {
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetAOV(context, RadeonProRender.Rpr.Aov.DEPTH, depthBuffer));
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetAOV(context, RadeonProRender.Rpr.Aov.DIFFUSE_ALBEDO, albedoBuffer));
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetAOV(context, RadeonProRender.Rpr.Aov.SHADING_NORMAL, normalBuffer));
            }
            
            // Arrays hold 4, 3 or 1 floats per pixel. For example, 800×600 gives 1,920,000,
            // 1,440,000 and 480,000 floats.
            int totalPixelValues = size.Width * size.Height * 4;
            int totalPixelValues3 = size.Width * size.Height * 3;
            int totalPixelValues1 = size.Width * size.Height;

            pixelValues = new float[totalPixelValues];

            depthValues = new float[totalPixelValues];
            singleChannelDepthValues = new float[totalPixelValues1];

            albedoValues = new float[totalPixelValues];
            albedoValuesRGB = new float[totalPixelValues3];

            normalValuesXYZW = new float[totalPixelValues];
            normalValuesXYZ = new float[totalPixelValues3];

            frameBuffersCreated = true;
        }

        /// <summary>
        /// Clears all eight buffers whatever the quality, because CreateFrameBuffer creates all
        /// eight in every mode.
        /// </summary>
        private void ClearFrameBuffers()
        {
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.FrameBufferClear(frameBuffer));
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.FrameBufferClear(frameBufferNormalized));
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.FrameBufferClear(depthBuffer));
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.FrameBufferClear(depthBufferNormalized));
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.FrameBufferClear(albedoBuffer));
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.FrameBufferClear(albedoBufferNormalized));
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.FrameBufferClear(normalBuffer));
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.FrameBufferClear(normalBufferNormalized));
        }

        private void DestroyFrameBuffers()
        {

            RadeonProRender.Rpr.ObjectDelete(ref frameBuffer);
            RadeonProRender.Rpr.ObjectDelete(ref frameBufferNormalized);
            RadeonProRender.Rpr.ObjectDelete(ref depthBuffer);
            RadeonProRender.Rpr.ObjectDelete(ref depthBufferNormalized);
            RadeonProRender.Rpr.ObjectDelete(ref albedoBuffer);
            RadeonProRender.Rpr.ObjectDelete(ref albedoBufferNormalized);
            RadeonProRender.Rpr.ObjectDelete(ref normalBuffer);
            RadeonProRender.Rpr.ObjectDelete(ref normalBufferNormalized);
        }

        /// <summary>
        /// Creates and attaches the camera the first time only, then sets its pose on every call.
        /// The target is one direction vector in front of the position. Perspective views use the
        /// 35 mm lens length with a sensor matched to the render aspect. Parallel views use the
        /// frustum's width and height instead.
        /// </summary>
        public void UpdateCamera(Rhino.DocObjects.ViewInfo viewInfo)
        {
            if (camera == IntPtr.Zero)
            {
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextCreateCamera(context, out camera));
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.SceneSetCamera(scene, camera));
            }

            Point3d position = viewInfo.Viewport.CameraLocation;
            Point3d target = position + viewInfo.Viewport.CameraDirection;
            Vector3d up = viewInfo.Viewport.CameraUp;

            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.CameraLookAt(camera, (float)position.X, (float)position.Y, (float)position.Z, (float)target.X, (float)target.Y, (float)target.Z, (float)up.X, (float)up.Y, (float)up.Z));

            double left;
            double right;
            double bottom;
            double top;
            double near;
            double far;
            viewInfo.Viewport.GetFrustum(out left, out right, out bottom, out top, out near, out far);
            if (viewInfo.Viewport.IsPerspectiveProjection)
            {
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.CameraSetMode(camera, RadeonProRender.Rpr.CameraMode.PERSPECTIVE));
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.CameraSetFocalLength(camera, (float)viewInfo.Viewport.Camera35mmLensLength));
                UpdateCameraSensor();
            }
            else
            {
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.CameraSetMode(camera, RadeonProRender.Rpr.CameraMode.ORTHOGRAPHIC));
                float width = (float)(right - left);
                float height = (float)(top - bottom);
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.CameraSetOrthoWidth(camera, width));
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.CameraSetOrthoHeight(camera, height));
            }

            // Near and far planes are fixed and do not depend on the viewport's frustum.
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.CameraSetNearPlane(camera, 0.01f));
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.CameraSetFarPlane(camera, 10000000000.0f));
        }

        /// <summary>
        /// Uses the camera handle, so it relies on UpdateCamera having created the camera first.
        /// </summary>
        protected void UpdateCameraSensor()
        {
            float width;
            float height;

            CalculateSensorSize(out width, out height);
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.CameraSetSensorSize(camera, width, height));
        }

        /// <summary>
        /// For example, 1920×1080 has an aspect of about 1.778 and gives about 42.67×24. A 600×800
        /// image gives 24×32. A square image takes the else branch and gives 24×24.
        /// </summary>
        private void CalculateSensorSize(out float sensorWidth, out float sensorHeight)
        {
            float aspectRatio = (float)RenderSize.Width / RenderSize.Height;
            // When the image width is greater than the image height, the sensor height is set to 24mm.
            // Otherwise the sensor width is set to 24mm; the other side follows the aspect ratio.
            if (RenderSize.Width > RenderSize.Height)
            {
                sensorWidth = 24 * aspectRatio;
                sensorHeight = 24;
            }
            else
            {
                sensorWidth = 24;
                sensorHeight = 24 / aspectRatio;
            }
        }

        /// <summary>
        /// Instances of meshes that were never added, or failed to build, are ignored.
        /// </summary>
        public void AddMeshInstance(ChangeQueue.MeshInstance instance)
        {
            RprMesh rprMesh = null;
            meshesMap.TryGetValue(instance.MeshId, out rprMesh);
            if (rprMesh != null)
            {
                rprMesh.AddInstance(instance, instance.MaterialId);
            }
        }

        /// <summary>
        /// Searches every mesh and stops at the first one that reports owning the instance. An
        /// unknown id does nothing.
        /// </summary>
        public void DeleteMeshInstance(uint i)
        {
            foreach (KeyValuePair<Guid, RprMesh> pair in meshesMap)
            {
                if (pair.Value.DeleteInstance(i))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Same search as DeleteMeshInstance: the first mesh that owns the instance reassigns its
        /// material.
        /// </summary>
        public void UpdateMaterial(uint meshInstanceId, uint materialId)
        {
            foreach (KeyValuePair<Guid, RprMesh> pair in meshesMap)
            {
                if (pair.Value.AssignMaterial(meshInstanceId, materialId))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Returns null when the queue doesn't know the id or the factory produces no material, and
        /// disposes a failed factory at once. Results are cached by id alone, so whichever bake
        /// flag the first caller passes decides how the material is built.
        /// </summary>
        public MaterialData GetMaterial(uint materialId, bool bake = true)
        {
            var renderMaterial = changeQueue.MaterialFromId(materialId);
            if (renderMaterial == null)
                return null;

            MaterialData material = null;
            if (materialsMap.TryGetValue(materialId, out material))
            {
                return material;
            }
            RprMaterialFactory factory = new RprMaterialFactory(this, bake);
            IntPtr materialPtr = factory.CreateMaterial(renderMaterial);
            if (materialPtr == IntPtr.Zero)
            {
                factory.Dispose();
                return null;
            }

            material = new MaterialData(materialPtr, factory, this);
            materialsMap.Add(materialId, material);
            return material;
        }

        /// <summary>
        /// A hit counts as a new reference. A miss returns a zero handle and records nothing.
        /// </summary>
        public IntPtr GetTexture(uint textureCrc)
        {
            TextureData data = null;

            if (texturesMap.TryGetValue(textureCrc, out data))
            {
                data.RefCount++;
                return data.Image;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Unknown CRCs are ignored, and the image stays in the map even at zero references.
        /// </summary>
        public void ReleaseTexture(uint textureCrc)
        {
            TextureData data = null;

            if (texturesMap.TryGetValue(textureCrc, out data))
            {
                data.RefCount--;
            }
        }

        /// <summary>
        /// Stops at the first mesh that reports owning the instance.
        /// </summary>
        public void UpdateMeshInstance(uint idInstance, Transform transform)
        {
            foreach (KeyValuePair<Guid, RprMesh> pair in meshesMap)
            {
                if (pair.Value.TransformInstance(idInstance, transform))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Does nothing before Initialize or after Clean, while the handler is null.
        /// </summary>
        public void AddEnvironment(RenderEnvironment environment, RenderEnvironment.Usage usage)
        {
            if (environmentHandler != null)
            {
                environmentHandler.UpdateEnvironment(environment, usage);
            }
        }

        public void DeleteEnvironment(RenderEnvironment.Usage usage)
        {
            if (environmentHandler != null)
            {
                environmentHandler.DeleteEnvironment(usage);
            }
        }

        /// <summary>
        /// Frees native resources through Clean and suppresses finalization of this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the explicit disposing path runs Clean.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;

            Clean();
        }

        /// <summary>
        /// Order matters. The ground plane, meshes and lights detach themselves through the scene,
        /// so they go before the scene is deleted. Materials and textures go before the material
        /// system. CheckNoLeak then deletes anything the context still lists before the context
        /// itself is deleted. The change queue is disposed last and Initialized is cleared so
        /// Initialize can run again.
        /// </summary>
        public void Clean()
        {
            if (environmentHandler != null)
            {
                environmentHandler.Destroy();
                environmentHandler = null;
            }

            DeleteGroundPlane();

            foreach (KeyValuePair<Guid,RprMesh> pair in meshesMap)
            {
                pair.Value.Dispose();
            }
            meshesMap.Clear();

            foreach (KeyValuePair<Guid, LightData> pair in lightsMap)
            {
                pair.Value.Dispose();
            }
            lightsMap.Clear();

            RadeonProRender.Rpr.ObjectDelete(ref scene);
            RadeonProRender.Rpr.ObjectDelete(ref camera);
            // Reset so a later UpdateCamera creates a new camera.
            scene = IntPtr.Zero;
            camera = IntPtr.Zero;
            ClearFrameBuffers();
            DestroyFrameBuffers();

            foreach (KeyValuePair<uint, MaterialData> pair in materialsMap)
            {
                pair.Value.Dispose();
            }
            materialsMap.Clear();


            foreach (KeyValuePair<uint, TextureData> pair in texturesMap)
            {
                IntPtr ip = pair.Value.Image;
                RadeonProRender.Rpr.ObjectDelete(ref ip);
            }
            texturesMap.Clear();

            RadeonProRender.Rpr.ObjectDelete(ref materialSystem);
            materialSystem = IntPtr.Zero;

            // Deletes through the lambda's copy of each handle. The list is cleared afterwards, so
            // no stale handles remain.
            garbageBin.ForEach((i) =>
            {
                RadeonProRender.Rpr.ObjectDelete(ref i);
            });
            garbageBin.Clear();
            // Runs while the context still exists, because it asks the context for its remaining
            // objects.
            CheckNoLeak(context);

            if (Quality == RenderQuality.Ultra)
            {
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextClearMemory(context));
            }

            RadeonProRender.Rpr.ObjectDelete(ref context);
            context = IntPtr.Zero;
            changeQueue.Dispose();
            Initialized = false;
        }

        /// <summary>
        /// For each object category it first asks for the list size in bytes, without checking that
        /// result. It then reads the handles and deletes them. For example, 24 bytes with 8-byte
        /// pointers gives three handles.
        /// </summary>
        private void CheckNoLeak(IntPtr context)
        {
            var entries =
                new RadeonProRender.Rpr.ContextInfo[]
                {
                    RadeonProRender.Rpr.ContextInfo.LIST_CREATED_CAMERAS,
                    RadeonProRender.Rpr.ContextInfo.LIST_CREATED_MATERIALNODES,
                    RadeonProRender.Rpr.ContextInfo.LIST_CREATED_LIGHTS,
                    RadeonProRender.Rpr.ContextInfo.LIST_CREATED_SHAPES,
                    RadeonProRender.Rpr.ContextInfo.LIST_CREATED_POSTEFFECTS,
                    RadeonProRender.Rpr.ContextInfo.LIST_CREATED_HETEROVOLUMES,
                    RadeonProRender.Rpr.ContextInfo.LIST_CREATED_GRIDS,
                    RadeonProRender.Rpr.ContextInfo.LIST_CREATED_BUFFERS,
                    RadeonProRender.Rpr.ContextInfo.LIST_CREATED_IMAGES,
                    RadeonProRender.Rpr.ContextInfo.LIST_CREATED_FRAMEBUFFERS,
                    RadeonProRender.Rpr.ContextInfo.LIST_CREATED_SCENES,
                    RadeonProRender.Rpr.ContextInfo.LIST_CREATED_CURVES,
                    RadeonProRender.Rpr.ContextInfo.LIST_CREATED_MATERIALSYSTEM,
                    RadeonProRender.Rpr.ContextInfo.LIST_CREATED_COMPOSITE,
                    RadeonProRender.Rpr.ContextInfo.LIST_CREATED_LUT,
                };
            foreach (var entry in entries)
            {
                Int64 size = 0;
                RadeonProRender.Rpr.ContextGetInfo(context, entry, 0, IntPtr.Zero, out size);
                if (size > 0)
                {
                    Int64 totalEntries = size / IntPtr.Size;
                    IntPtr[] arrayOfObjects = new IntPtr[totalEntries];
                    GCHandle objectsPtr = GCHandle.Alloc(arrayOfObjects, GCHandleType.Pinned);
                    Int64 outsize = 0;
                    RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextGetInfo(context, entry, size, objectsPtr.AddrOfPinnedObject(), out outsize));
                    objectsPtr.Free();

                    for (int i = 0; i < totalEntries; i++)
                    {
                        RadeonProRender.Rpr.ObjectDelete(ref arrayOfObjects[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Hook for derived engines. It does nothing here.
        /// </summary>
        public virtual void SignalRhinoDocChanged() { }

        /// <summary>
        /// Starts only after Initialize and when no render task exists. cancel and IsRendering are
        /// set before both tasks start, so Display's loop condition already holds when it begins.
        /// </summary>
        public void StartRenderThread()
        {
            if (Initialized && renderTask == null)
            {
                cancel = false;
                IsRendering = true;
                renderTask = Task.Run(Run);
                renderTask.ConfigureAwait(false);
                displayTask = Task.Run(Display);
                displayTask.ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Stops rendering, then polls every millisecond until Run finishes, then until Display
        /// finishes. Display ends because cancel is set and Run clears IsRendering.
        /// </summary>
        public void StopRenderThread()
        {
            if (renderTask != null)
            {
                StopRendering();
                var taskAwaiter = renderTask.GetAwaiter();
                while (!taskAwaiter.IsCompleted)
                {
                    Thread.Sleep(1);
                }

                renderTask = null;

                taskAwaiter = displayTask.GetAwaiter();
                while (!taskAwaiter.IsCompleted)
                {
                    Thread.Sleep(1);
                }

                displayTask = null;
            }
        }

        /// <summary>
        /// Unlisted levels fall back to 50, the same as Draft.
        /// </summary>
        private int PassesFromAntialiasLevel(AntialiasLevel antialiasLevel)
        {
            switch (antialiasLevel)
            {
                case AntialiasLevel.None:
                    return 15;
                case AntialiasLevel.Draft:
                    return 50;
                case AntialiasLevel.Good:
                    return 500;
                case AntialiasLevel.High:
                    return 1500;
                default:
                    return 50;
            }
        }

        private Task renderTask;
        private Task displayTask;
        /// <summary>
        /// Iterations already submitted in the current run. It is reset at the start of Run and
        /// read by the progress callback as its base.
        /// </summary>
        int activePasses;

        /// <summary>
        /// Needs a live context, so it belongs after Initialize. MAX_RECURSION is always set. The
        /// quality in the settings is read again, but Quality stays as Initialize fixed it. A
        /// non-Ultra engine only gets the sampling key, and only when the settings also name a
        /// non-Ultra quality. An Ultra engine gets per-ray-type depths, texture compression and the
        /// ray tolerance.
        /// </summary>
        public void UpdateRenderSettings(RenderSettings settings)
        {
            ArchivableDictionary dict = settings.UserDictionary;
            int maxDepth = dict.GetInteger(RprDataConstants.MaxDepth, RprDataConstants.MaxDepthDefault);
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetParameterByKey1u(context, RadeonProRender.Rpr.ContextInfo.MAX_RECURSION, (uint)maxDepth));

            RenderQuality renderQuality = (RenderQuality)(dict.GetInteger(RprDataConstants.RenderQuality, RprDataConstants.RenderQualityDefault));
            if (Quality != RenderQuality.Ultra)
            {
                if (renderQuality != RenderQuality.Ultra)
                {
                    RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetParameterByKey1u(context, PbrBrdfSamplingTypeKey, (uint)renderQuality));
                }
            }
            else
            {
                int maxDepthDiffuse = dict.GetInteger(RprDataConstants.MaxDepthDiffuse, RprDataConstants.MaxDepthDiffuseDefault);
                int maxDepthGlossy = dict.GetInteger(RprDataConstants.MaxDepthGlossy, RprDataConstants.MaxDepthGlossyDefault);
                int maxDepthRefraction = dict.GetInteger(RprDataConstants.MaxDepthRefraction, RprDataConstants.MaxDepthRefractionDefault);
                int maxDepthShadow = dict.GetInteger(RprDataConstants.MaxDepthShadow, RprDataConstants.MaxDepthShadowDefault);

                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetParameterByKey1u(context, RadeonProRender.Rpr.ContextInfo.MAX_DEPTH_DIFFUSE, (uint)maxDepthDiffuse));
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetParameterByKey1u(context, RadeonProRender.Rpr.ContextInfo.MAX_DEPTH_GLOSSY, (uint)maxDepthGlossy));
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetParameterByKey1u(context, RadeonProRender.Rpr.ContextInfo.MAX_DEPTH_REFRACTION, (uint)maxDepthRefraction));
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetParameterByKey1u(context, RadeonProRender.Rpr.ContextInfo.MAX_DEPTH_SHADOW, (uint)maxDepthShadow));

                bool textureCompression = dict.GetBool(RprDataConstants.TextureCompression, RprDataConstants.TextureCompressionDefault);
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetParameterByKey1u(context, RadeonProRender.Rpr.ContextInfo.TEXTURE_COMPRESSION, textureCompression ? 1u : 0u));

                double rayTolerance = dict.GetDouble(RprDataConstants.RayTolerance, RprDataConstants.RayToleranceDefault);
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextSetParameterByKey1f(context, RadeonProRender.Rpr.ContextInfo.RAY_CAST_EPISLON, (float)rayTolerance));
            }
        }

        /// <summary>
        /// Initialize overwrites this default from Quality and ModeSupportsCallback.
        /// </summary>
        private bool UseCallback = true;
        /// <summary>
        /// Derived engines can return false to make Run fill the window after every pass instead of
        /// using the native callback.
        /// </summary>
        protected virtual bool ModeSupportsCallback { get; } = true;

        /// <summary>
        /// Allocated by CreateFrameBuffer at the current size and reused by every fill. pixelValues
        /// is protected so derived engines can read the last colour copy.
        /// </summary>
        protected float[] pixelValues;
        private float[] depthValues;
        private float[] singleChannelDepthValues;
        private float[] albedoValues;
        private float[] albedoValuesRGB;
        private float[] normalValuesXYZW;
        private float[] normalValuesXYZ;

        /// <summary>
        /// Records whether the native callback is currently registered, so AddRenderCallback does
        /// not set or clear it twice.
        /// </summary>
        private bool callbackAdded;

        /// <summary>
        /// Set by the progress callback and cleared by Display just before it fills the window.
        /// </summary>
        private bool hasUpdate;
    }
}
