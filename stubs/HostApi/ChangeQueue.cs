// Stand-in for the CAD host program's document and render change queue. The document holds its
// objects, lights, materials, environments and render settings as it is given them. A change queue
// made with update set listens to its document: each change is queued and NotifyEndUpdates is
// called; Flush applies what is queued through the Apply... overrides. CreateWorld walks the whole
// document through the same overrides, then calls NotifyEndUpdates.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Render.ChangeQueue;

namespace Rhino
{
    public class RhinoDoc
    {
        static readonly Dictionary<uint, RhinoDoc> documents = new Dictionary<uint, RhinoDoc>();
        static uint nextSerialNumber = 1;
        RenderSettings settings = new RenderSettings();
        internal readonly List<ChangeQueue> Queues = new List<ChangeQueue>();

        RhinoDoc()
        {
            Objects = new ObjectTable(this);
            Lights = new LightTable(this);
            RenderMaterials = new RenderMaterialTable(this);
            CurrentEnvironment = new CurrentEnvironment(this);
        }

        /// <summary>
        /// This stub ignores file3dmTemplatePath and starts every document empty, with the next
        /// runtime serial number. RhinoCommon's CreateHeadless initializes the document from that
        /// template file.
        /// </summary>
        public static RhinoDoc CreateHeadless(string file3dmTemplatePath)
        {
            lock (documents)
            {
                var doc = new RhinoDoc { RuntimeSerialNumber = nextSerialNumber++ };
                documents[doc.RuntimeSerialNumber] = doc;
                return doc;
            }
        }

        public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber)
        {
            lock (documents)
                return documents.TryGetValue(serialNumber, out var doc) ? doc : null;
        }

        public uint RuntimeSerialNumber { get; private set; }
        public ObjectTable Objects { get; }
        public LightTable Lights { get; }
        public RenderMaterialTable RenderMaterials { get; }
        public CurrentEnvironment CurrentEnvironment { get; }

        /// <summary>A copy of the settings; setting it takes the copy back and tells the change queues what changed.</summary>
        public RenderSettings RenderSettings
        {
            get => settings.Copy();
            set
            {
                var old = settings;
                settings = value.Copy();
                Changed(q => q.QueueSettings(old, settings));
            }
        }

        internal void Changed(Action<ChangeQueue> queueChange)
        {
            foreach (var queue in Queues.ToList())
                queueChange(queue);
            foreach (var queue in Queues.ToList())
                queue.CallNotifyEndUpdates();
        }

        internal void ContentChanged(RenderContent content)
        {
            if (content is RenderMaterial material)
                Changed(q => q.QueueMaterialChanged(material));
        }
    }

    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc doc;
        readonly List<RhinoObject> objects = new List<RhinoObject>();
        internal readonly Dictionary<Guid, Plane> ClippingPlanes = new Dictionary<Guid, Plane>();
        uint nextInstanceId = 1;

        internal ObjectTable(RhinoDoc doc) { this.doc = doc; }

        public Guid AddMesh(Geometry.Mesh mesh, RenderMaterial material)
        {
            var obj = new RhinoObject { Geometry = mesh, RenderMaterial = material, InstanceId = nextInstanceId++ };
            if (material != null && !doc.RenderMaterials.Contains(material))
                doc.RenderMaterials.Add(material);
            objects.Add(obj);
            doc.Changed(q => q.QueueObject(obj, true));
            return obj.Id;
        }

        public bool Delete(Guid objectId)
        {
            var obj = Find(objectId);
            if (obj == null)
                return false;
            objects.Remove(obj);
            doc.Changed(q => q.QueueObject(obj, false));
            return true;
        }

        public bool Transform(Guid objectId, Transform xform)
        {
            var obj = Find(objectId);
            if (obj == null)
                return false;
            obj.Xform = xform * obj.Xform;
            doc.Changed(q => q.QueueTransform(obj));
            return true;
        }

        public Guid AddClippingPlane(Plane plane)
        {
            var id = Guid.NewGuid();
            ClippingPlanes[id] = plane;
            doc.Changed(q => q.QueueClippingPlane(id, plane));
            return id;
        }

        public RhinoObject Find(Guid objectId) => objects.FirstOrDefault(o => o.Id == objectId);
        public IEnumerator<RhinoObject> GetEnumerator() => objects.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LightTable : IEnumerable<Geometry.Light>
    {
        readonly RhinoDoc doc;
        readonly List<Geometry.Light> lights = new List<Geometry.Light>();
        internal LightTable(RhinoDoc doc) { this.doc = doc; }

        /// <summary>
        /// This stub returns the light's id. RhinoCommon's LightTable.Add returns the index of the
        /// new light in the table.
        /// </summary>
        public Guid Add(Geometry.Light light)
        {
            lights.Add(light.Duplicate());
            doc.Changed(q => q.QueueLight(light, Render.ChangeQueue.Light.Event.Added));
            return light.Id;
        }

        public bool Modify(Guid id, Geometry.Light light)
        {
            int index = lights.FindIndex(l => l.Id == id);
            if (index < 0)
                return false;
            lights[index] = light.Duplicate();
            lights[index].Id = id;
            doc.Changed(q => q.QueueLight(lights[index], Render.ChangeQueue.Light.Event.Modified));
            return true;
        }

        public bool Delete(Guid id)
        {
            var light = lights.FirstOrDefault(l => l.Id == id);
            if (light == null)
                return false;
            lights.Remove(light);
            doc.Changed(q => q.QueueLight(light, Render.ChangeQueue.Light.Event.Deleted));
            return true;
        }

        public IEnumerator<Geometry.Light> GetEnumerator() => lights.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class RenderMaterialTable : IEnumerable<RenderMaterial>
    {
        readonly RhinoDoc doc;
        readonly List<RenderMaterial> materials = new List<RenderMaterial>();
        internal RenderMaterialTable(RhinoDoc doc) { this.doc = doc; }

        public bool Add(RenderMaterial material)
        {
            material.Document = doc;
            materials.Add(material);
            return true;
        }

        public IEnumerator<RenderMaterial> GetEnumerator() => materials.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.DocObjects
{
    public partial class RhinoObject
    {
        internal uint InstanceId;
        internal Transform Xform = Transform.Identity;
    }
}

namespace Rhino.Render
{
    /// <summary>The environments the document uses for each usage.</summary>
    public class CurrentEnvironment
    {
        readonly RhinoDoc doc;
        readonly Dictionary<RenderEnvironment.Usage, RenderEnvironment> environments = new Dictionary<RenderEnvironment.Usage, RenderEnvironment>();
        internal CurrentEnvironment(RhinoDoc doc) { this.doc = doc; }

        public RenderEnvironment ForBackground { get => Get(RenderEnvironment.Usage.Background); set => Set(RenderEnvironment.Usage.Background, value); }
        public RenderEnvironment ForReflectionAndRefraction { get => Get(RenderEnvironment.Usage.ReflectionAndRefraction); set => Set(RenderEnvironment.Usage.ReflectionAndRefraction, value); }
        public RenderEnvironment ForLighting { get => Get(RenderEnvironment.Usage.Skylighting); set => Set(RenderEnvironment.Usage.Skylighting, value); }

        internal RenderEnvironment Get(RenderEnvironment.Usage usage) => environments.TryGetValue(usage, out var e) ? e : null;

        void Set(RenderEnvironment.Usage usage, RenderEnvironment environment)
        {
            if (environment != null)
                environment.Document = doc;
            environments[usage] = environment;
            doc.Changed(q => q.QueueEnvironment(usage));
        }

        internal RenderEnvironment Find(Guid id) => environments.Values.FirstOrDefault(e => e != null && e.Id == id);
    }
}

namespace Rhino.Render.ChangeQueue
{
    [Flags]
    public enum BakingFunctions { None = 0, Decals = 1, ProceduralTextures = 2, CustomObjectMappings = 4, WcsBasedMappings = 8, MultipleChannels = 16, NoRepeatTextures = 32, All = 63 }

    public class Mesh
    {
        readonly Guid id;
        readonly Rhino.Geometry.Mesh[] meshes;
        internal Mesh(Guid id, Rhino.Geometry.Mesh[] meshes) { this.id = id; this.meshes = meshes; }
        public Guid Id() => id;
        public Rhino.Geometry.Mesh[] GetMeshes() => meshes;
    }

    public class MeshInstance
    {
        public uint InstanceId { get; internal set; }
        public Guid MeshId { get; internal set; }
        public uint MaterialId { get; internal set; }
        public Transform Transform { get; internal set; }
    }

    public class DynamicObjectTransform
    {
        public uint MeshInstanceId { get; internal set; }
        public Transform Transform { get; internal set; }
    }

    public class Light
    {
        public enum Event { Added, Deleted, Undeleted, Modified, Sorted }
        public Event ChangeType { get; internal set; }
        public Rhino.Geometry.Light Data { get; internal set; }
    }

    public class GroundPlane
    {
        public bool Enabled { get; internal set; }
        public double Altitude { get; internal set; }
        public bool IsShadowOnly { get; internal set; }
        public uint MaterialId { get; internal set; }
        public uint Crc { get; internal set; }
        public Vector2d TextureOffset { get; internal set; }
        public double TextureRotation { get; internal set; }
        public Vector2d TextureScale { get; internal set; }
    }

    public class Skylight
    {
        public bool Enabled { get; internal set; }
    }

    public class Material
    {
        public uint MeshInstanceId { get; internal set; }
        public uint Id { get; internal set; }
    }

    public class ClippingPlane
    {
        public Guid Id { get; internal set; }
        public Plane Plane { get; internal set; }
    }

    public abstract class ChangeQueue : IDisposable
    {
        readonly RhinoDoc doc;
        readonly ViewInfo view;
        readonly Queue<Action> pending = new Queue<Action>();
        bool busy;

        protected ChangeQueue(Guid pluginId, uint docSerialNumber, ViewInfo viewInfo, DisplayPipelineAttributes attributes, bool contentLightsOnly, bool update)
        {
            doc = RhinoDoc.FromRuntimeSerialNumber(docSerialNumber);
            view = viewInfo;
            if (update)
                doc.Queues.Add(this);
        }

        /// <summary>Preview scenes are not made by this stand-in; such a queue holds no document.</summary>
        protected ChangeQueue(Guid pluginId, CreatePreviewEventArgs args) { }

        public void Dispose() => doc?.Queues.Remove(this);

        public void CreateWorld()
        {
            busy = true;
            try
            {
                var settings = doc.RenderSettings;
                ApplyViewChange(view);
                ApplyLinearWorkflowChanges(settings.LinearWorkflow);
                ApplyMeshChanges(new Guid[0], doc.Objects.Select(MeshOf).ToList());
                ApplyMeshInstanceChanges(new List<uint>(), doc.Objects.Select(InstanceOf).ToList());
                ApplyLightChanges(doc.Lights.Select(l => new Light { ChangeType = Light.Event.Added, Data = l.Duplicate() }).ToList());
                ApplySunChanges(settings.Sun.Light);
                ApplyGroundPlaneChanges(GroundPlaneOf(settings));
                ApplyClippingPlaneChanges(new Guid[0], doc.Objects.ClippingPlanes.Select(p => new ClippingPlane { Id = p.Key, Plane = p.Value }).ToList());
                ApplyEnvironmentChanges(RenderEnvironment.Usage.ReflectionAndRefraction);
                ApplySkylightChanges(new Skylight { Enabled = settings.Skylight.Enabled });
                ApplyRenderSettingsChanges(settings);
            }
            finally
            {
                busy = false;
            }
            NotifyEndUpdates();
        }

        /// <summary>Applies the queued changes in the order they came.</summary>
        public void Flush()
        {
            if (busy)
                return;
            busy = true;
            try
            {
                while (pending.Count > 0)
                    pending.Dequeue()();
            }
            finally
            {
                busy = false;
            }
        }

        internal void CallNotifyEndUpdates()
        {
            if (!busy)
                NotifyEndUpdates();
        }

        /// <summary>What the host asks before it bakes textures for this queue.</summary>
        public BakingFunctions CallBakeFor() => BakeFor();

        public int CallBakingSize(RhinoObject ro, RenderMaterial material, TextureType type) => BakingSize(ro, material, type);

        public ViewInfo GetQueueView() => view;
        public RenderSettings GetQueueRenderSettings() => doc?.RenderSettings;

        public Guid EnvironmentIdForUsage(RenderEnvironment.Usage usage)
        {
            if (usage == RenderEnvironment.Usage.Background && doc.RenderSettings.BackgroundStyle != BackgroundStyle.Environment)
                return Guid.Empty;
            return doc.CurrentEnvironment.Get(usage)?.Id ?? Guid.Empty;
        }

        public RenderEnvironment EnvironmentForid(Guid id) => doc.CurrentEnvironment.Find(id);

        public RenderMaterial MaterialFromId(uint id)
        {
            var materials = doc.RenderMaterials.Concat(doc.Objects.Select(o => o.RenderMaterial)).Append(doc.RenderSettings.GroundPlane.Material);
            return materials.FirstOrDefault(m => m != null && MaterialId(m) == id);
        }

        /// <summary>Moves a camera-based light, whose location and direction are in camera space, into world space.</summary>
        public static void ConvertCameraBasedLightToWorld(ChangeQueue queue, Light light, ViewInfo view)
        {
            var vp = view.Viewport;
            var z = vp.CameraZ;
            var x = Vector3d.CrossProduct(vp.CameraUp, z);
            x.Unitize();
            var y = Vector3d.CrossProduct(z, x);
            var location = light.Data.Location;
            var direction = light.Data.Direction;
            light.Data.Location = vp.CameraLocation + x * location.X + y * location.Y + z * location.Z;
            light.Data.Direction = x * direction.X + y * direction.Y + z * direction.Z;
        }

        protected virtual void NotifyEndUpdates() { }
        protected virtual void ApplyViewChange(ViewInfo viewInfo) { }
        protected virtual void ApplyMeshChanges(Guid[] deleted, List<Mesh> added) { }
        protected virtual void ApplyMeshInstanceChanges(List<uint> deleted, List<MeshInstance> addedOrChanged) { }
        protected virtual void ApplyDynamicObjectTransforms(List<DynamicObjectTransform> dynamicObjectTransforms) { }
        protected virtual void ApplySunChanges(Rhino.Geometry.Light sun) { }
        protected virtual void ApplyLightChanges(List<Light> lightChanges) { }
        protected virtual void ApplyDynamicLightChanges(List<Rhino.Geometry.Light> dynamicLightChanges) { }
        protected virtual void ApplyMaterialChanges(List<Material> mats) { }
        protected virtual void ApplyEnvironmentChanges(RenderEnvironment.Usage usage) { }
        protected virtual void ApplyGroundPlaneChanges(GroundPlane gp) { }
        protected virtual void ApplySkylightChanges(Skylight skylight) { }
        protected virtual void ApplyRenderSettingsChanges(RenderSettings rs) { }
        protected virtual void ApplyLinearWorkflowChanges(LinearWorkflow lw) { }
        protected virtual void ApplyClippingPlaneChanges(Guid[] deleted, List<ClippingPlane> addedOrModified) { }
        protected virtual BakingFunctions BakeFor() => BakingFunctions.None;
        protected virtual int BakingSize(RhinoObject ro, RenderMaterial material, TextureType type) => 2048;

        static uint MaterialId(RenderMaterial material) => material == null ? 0 : Math.Max(1, material.RenderHash);
        static Mesh MeshOf(RhinoObject o) => new Mesh(o.Id, new[] { o.Geometry });
        static MeshInstance InstanceOf(RhinoObject o) => new MeshInstance { InstanceId = o.InstanceId, MeshId = o.Id, MaterialId = MaterialId(o.RenderMaterial), Transform = o.Xform };

        static GroundPlane GroundPlaneOf(RenderSettings settings)
        {
            var gp = settings.GroundPlane;
            var result = new GroundPlane
            {
                Enabled = gp.Enabled, Altitude = gp.Altitude, IsShadowOnly = gp.ShadowOnly, MaterialId = MaterialId(gp.Material),
                TextureOffset = gp.TextureOffset, TextureRotation = gp.TextureRotation, TextureScale = gp.TextureSize,
            };
            var text = $"{gp.Enabled}|{gp.Altitude}|{gp.ShadowOnly}|{result.MaterialId}|{gp.TextureOffset.X},{gp.TextureOffset.Y}|{gp.TextureRotation}|{gp.TextureSize.X},{gp.TextureSize.Y}";
            result.Crc = RhinoMath.CRC32(0, System.Text.Encoding.UTF8.GetBytes(text));
            return result;
        }

        void Enqueue(Action change)
        {
            lock (pending)
                pending.Enqueue(change);
        }

        internal void QueueObject(RhinoObject o, bool added)
        {
            if (added)
                Enqueue(() =>
                {
                    ApplyMeshChanges(new Guid[0], new List<Mesh> { MeshOf(o) });
                    ApplyMeshInstanceChanges(new List<uint>(), new List<MeshInstance> { InstanceOf(o) });
                });
            else
                Enqueue(() =>
                {
                    ApplyMeshInstanceChanges(new List<uint> { o.InstanceId }, new List<MeshInstance>());
                    ApplyMeshChanges(new[] { o.Id }, new List<Mesh>());
                });
        }

        internal void QueueTransform(RhinoObject o)
        {
            var change = new DynamicObjectTransform { MeshInstanceId = o.InstanceId, Transform = o.Xform };
            Enqueue(() => ApplyDynamicObjectTransforms(new List<DynamicObjectTransform> { change }));
        }

        internal void QueueClippingPlane(Guid id, Plane plane)
        {
            Enqueue(() => ApplyClippingPlaneChanges(new Guid[0], new List<ClippingPlane> { new ClippingPlane { Id = id, Plane = plane } }));
        }

        internal void QueueLight(Rhino.Geometry.Light light, Light.Event change)
        {
            var record = new Light { ChangeType = change, Data = light.Duplicate() };
            Enqueue(() => ApplyLightChanges(new List<Light> { record }));
        }

        internal void QueueMaterialChanged(RenderMaterial material)
        {
            var changes = doc.Objects.Where(o => o.RenderMaterial == material).Select(o => new Material { MeshInstanceId = o.InstanceId, Id = MaterialId(material) }).ToList();
            if (changes.Count > 0)
                Enqueue(() => ApplyMaterialChanges(changes));
        }

        internal void QueueEnvironment(RenderEnvironment.Usage usage)
        {
            if (usage == RenderEnvironment.Usage.Skylighting)
                Enqueue(() => ApplySkylightChanges(new Skylight { Enabled = doc.RenderSettings.Skylight.Enabled }));
            else
                Enqueue(() => ApplyEnvironmentChanges(usage));
        }

        internal void QueueSettings(RenderSettings old, RenderSettings now)
        {
            var settings = now.Copy();
            if (old.BackgroundText != now.BackgroundText)
                Enqueue(() => ApplyRenderSettingsChanges(settings));
            if (GroundPlaneOf(old).Crc != GroundPlaneOf(now).Crc)
                Enqueue(() => ApplyGroundPlaneChanges(GroundPlaneOf(settings)));
            if (old.Skylight.Enabled != now.Skylight.Enabled)
                Enqueue(() => ApplySkylightChanges(new Skylight { Enabled = settings.Skylight.Enabled }));
            if (!(old.Sun.Enabled, old.Sun.Vector, old.Sun.Intensity).Equals((now.Sun.Enabled, now.Sun.Vector, now.Sun.Intensity)))
                Enqueue(() => ApplySunChanges(settings.Sun.Light));
            if (old.LinearWorkflow.Hash != now.LinearWorkflow.Hash)
                Enqueue(() => ApplyLinearWorkflowChanges(settings.LinearWorkflow));
        }
    }
}
