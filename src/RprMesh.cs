/*
 * Keeps the renderer shapes for one document object. CreateMesh turns each of its meshes into a
 * base shape. AddInstance then makes a renderer instance of every base shape for one document
 * instance, places it with the instance transform, applies the engine's material and attaches it
 * to the scene. Records are looked up by instance id, so DeleteInstance, AssignMaterial and
 * TransformInstance return false for an id that was never added. Base shapes are never attached
 * themselves; Dispose removes every instance record before it deletes the base shapes.
 */
using System;
using System.Collections.Generic;
using RadeonProRender;
using Rhino.Geometry;
using ChangeQueue = Rhino.Render.ChangeQueue;

namespace ProRender
{
    /// <summary>
    /// The base shapes of one document object and its instances. Only instance shapes are attached
    /// to the scene, and each holds a reference to its material.
    /// </summary>
    class RprMesh : IDisposable
    {
        /// <summary>
        /// One document instance: the renderer instances made from each base shape, in base-shape
        /// order, and the material id they were given.
        /// </summary>
        private class Instance
        {
            public List<IntPtr> Shapes = new List<IntPtr>();
            public uint MaterialId;
        }

        private readonly Guid objectId;
        private readonly RprEngine engine;
        private readonly List<IntPtr> baseShapes = new List<IntPtr>();
        /// <summary>
        /// Keyed by the host's instance id.
        /// </summary>
        private readonly Dictionary<uint, Instance> instances = new Dictionary<uint, Instance>();

        public RprMesh(Guid objectId, RprEngine engine)
        {
            this.objectId = objectId;
            this.engine = engine;
        }

        /// <summary>
        /// Makes one base shape a mesh; false when none could be made.
        /// </summary>
        public bool CreateMesh(ChangeQueue.Mesh queueMesh, Mesh[] meshes)
        {
            foreach (var mesh in meshes)
            {
                // A mesh with no vertices or faces gives IntPtr.Zero and adds no base shape, so
                // the number of base shapes can be lower than meshes.Length.
                IntPtr shape = new RprMeshConverter(mesh).CreateMesh(engine.Context);
                if (shape != IntPtr.Zero)
                    baseShapes.Add(shape);
            }
            // baseShapes is not cleared here, so shapes from an earlier call also count toward
            // this result.
            return baseShapes.Count > 0;
        }

        public void AddInstance(ChangeQueue.MeshInstance instance, uint materialId)
        {
            var record = new Instance { MaterialId = materialId };
            // When GetMaterial gives null, the instance shapes are attached with no material
            // applied.
            var material = engine.GetMaterial(materialId);
            foreach (var baseShape in baseShapes)
            {
                Rpr.Check(Rpr.ContextCreateInstance(engine.Context, baseShape, out IntPtr shape));
                Rpr.Check(Rpr.ShapeSetTransform(shape, true, instance.Transform.ToFloatArray(true)));
                material?.ApplyMaterialToShape(shape);
                Rpr.Check(Rpr.SceneAttachShape(engine.Scene, shape));
                record.Shapes.Add(shape);
            }
            instances[instance.InstanceId] = record;
        }

        public bool DeleteInstance(uint instanceId)
        {
            if (!instances.TryGetValue(instanceId, out var record))
                return false;
            Remove(record);
            instances.Remove(instanceId);
            return true;
        }

        public bool AssignMaterial(uint instanceId, uint materialId)
        {
            if (!instances.TryGetValue(instanceId, out var record))
                return false;
            var material = engine.GetMaterial(materialId);
            foreach (var shape in record.Shapes)
            {
                engine.ReleaseMaterial(record.MaterialId);
                if (material != null)
                    material.ApplyMaterialToShape(shape);
                else
                    Rpr.Check(Rpr.ShapeSetMaterial(shape, IntPtr.Zero));
            }
            // The new id is stored so that a later Remove releases this id rather than the old
            // one.
            record.MaterialId = materialId;
            return true;
        }

        public bool TransformInstance(uint instanceId, Transform transform)
        {
            if (!instances.TryGetValue(instanceId, out var record))
                return false;
            foreach (var shape in record.Shapes)
                Rpr.Check(Rpr.ShapeSetTransform(shape, true, transform.ToFloatArray(true)));
            return true;
        }

        private void Remove(Instance record)
        {
            foreach (var shape in record.Shapes)
            {
                // Each shape is detached from the scene before it is deleted.
                Rpr.Check(Rpr.SceneDetachShape(engine.Scene, shape));
                engine.ReleaseMaterial(record.MaterialId);
                IntPtr deleted = shape;
                Rpr.ObjectDelete(ref deleted);
            }
            record.Shapes.Clear();
        }

        public void Dispose()
        {
            foreach (var record in instances.Values)
                Remove(record);
            instances.Clear();
            // Base shapes are deleted last, after every instance made from them has been removed.
            for (int i = 0; i < baseShapes.Count; i++)
            {
                IntPtr shape = baseShapes[i];
                Rpr.ObjectDelete(ref shape);
            }
            baseShapes.Clear();
        }
    }
}
