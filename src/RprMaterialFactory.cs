/*
 * Turns one render material into a renderer UBER node. CreateMaterial takes the material's
 * physically based simulation, copies its scalars and colours into the node, and, when baking,
 * adds image nodes for its textures and a displacement map. The simulation is kept so
 * ApplyLinearWorkflow can set the colour inputs again later, but only after CreateMaterial has
 * run. Every node created and every texture taken from the engine is recorded, and Dispose deletes
 * the nodes and releases the textures. The factory owns them until it is disposed, including the
 * returned node.
 */
using System;
using System.Collections.Generic;
using RadeonProRender;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Render;

namespace ProRender
{
    /// <summary>
    /// Builds one renderer material from a render material's physically based simulation, and owns
    /// the nodes and texture references that it took.
    /// </summary>
    class RprMaterialFactory : IDisposable
    {
        /// <summary>
        /// Simulation texture slots and the material inputs they feed.
        /// </summary>
        private static readonly Dictionary<TextureType, Rpr.MaterialInput> TextureInputs = new Dictionary<TextureType, Rpr.MaterialInput>
        {
            { TextureType.Color, Rpr.MaterialInput.BASE_COLOR },
            { TextureType.PhysicallyBasedMetallic, Rpr.MaterialInput.METALNESS },
            { TextureType.PhysicallyBasedRoughness, Rpr.MaterialInput.ROUGHNESS },
            { TextureType.PhysicallyBasedSpecular, Rpr.MaterialInput.SPECULAR },
            { TextureType.PhysicallyBasedTransparency, Rpr.MaterialInput.OPACITY },
            { TextureType.PhysicallyBasedEmission, Rpr.MaterialInput.EMISSION },
            { TextureType.PhysicallyBasedClearcoat, Rpr.MaterialInput.CLEARCOAT },
            { TextureType.PhysicallyBasedSheen, Rpr.MaterialInput.SHEEN },
            { TextureType.PhysicallyBasedSubsurface, Rpr.MaterialInput.SUBSURFACE },
        };

        private readonly RprEngine engine;
        private readonly bool bake;
        /// <summary>
        /// Holds the uber node first, then each image node, and all are deleted by Dispose.
        /// </summary>
        private readonly List<IntPtr> nodes = new List<IntPtr>();
        /// <summary>
        /// Holds the key of each texture taken from the engine, released once each in Dispose.
        /// </summary>
        private readonly List<uint> textures = new List<uint>();
        private IntPtr uber = IntPtr.Zero;
        private PhysicallyBasedMaterial pbr;

        public RprMaterialFactory(RprEngine engine, bool bake)
        {
            this.engine = engine;
            this.bake = bake;
        }

        /// <summary>
        /// Stays zero without baking or without a displacement texture. When set, the node is also
        /// in the nodes list, so Dispose deletes it.
        /// </summary>
        public IntPtr NodeDisplacementMap { get; private set; } = IntPtr.Zero;
        public float DisplacementWeight { get; private set; }

        /// <summary>
        /// Set by a render material whose "shadow-catcher" parameter is true.
        /// </summary>
        public bool IsShadowCatcher { get; private set; }

        public static IntPtr CreateNode(IntPtr materialSystem, Rpr.MaterialNodeType type)
        {
            Rpr.Check(Rpr.MaterialSystemCreateNode(materialSystem, type, out IntPtr node));
            return node;
        }

        public IntPtr CreateMaterial(RenderMaterial renderMaterial)
        {
            // Texture generation is allowed only when baking, so unbaked materials keep only
            // constant values.
            var simulation = renderMaterial.SimulatedMaterial(bake ? RenderTexture.TextureGeneration.Allow : RenderTexture.TextureGeneration.Disallow);
            simulation.ToPhysicallyBased();
            // Stored because ApplyLinearWorkflow reads the colours from it.
            pbr = simulation.PhysicallyBased;

            uber = CreateNode(engine.MaterialSystem, Rpr.MaterialNodeType.UBER);
            nodes.Add(uber);
            // Colour inputs are set through the engine's current workflow before the scalar
            // inputs.
            ApplyLinearWorkflow(engine.Workflow);
            SetValue(Rpr.MaterialInput.METALNESS, pbr.Metallic);
            SetValue(Rpr.MaterialInput.ROUGHNESS, pbr.Roughness);
            SetValue(Rpr.MaterialInput.SPECULAR, pbr.Specular);
            SetValue(Rpr.MaterialInput.OPACITY, pbr.Opacity);
            SetValue(Rpr.MaterialInput.IOR, pbr.OpacityIOR);
            SetValue(Rpr.MaterialInput.CLEARCOAT, pbr.Clearcoat);
            SetValue(Rpr.MaterialInput.CLEARCOAT_ROUGHNESS, pbr.ClearcoatRoughness);
            SetValue(Rpr.MaterialInput.SHEEN, pbr.Sheen);
            SetValue(Rpr.MaterialInput.SHEEN_TINT, pbr.SheenTint);
            SetValue(Rpr.MaterialInput.SUBSURFACE, pbr.Subsurface);
            SetValue(Rpr.MaterialInput.SUBSURFACE_RADIUS, pbr.SubsurfaceScatteringRadius);

            if (bake)
            {
                foreach (var pair in TextureInputs)
                {
                    IntPtr imageNode = CreateImageNode(pbr.GetTexture(pair.Key), pair.Key);
                    // With no image node, the input keeps the scalar value set above.
                    if (imageNode != IntPtr.Zero)
                        Rpr.Check(Rpr.MaterialNodeSetInputNByKey(uber, pair.Value, imageNode));
                }

                var displacement = pbr.GetTexture(TextureType.PBR_Displacement);
                NodeDisplacementMap = CreateImageNode(displacement, TextureType.PBR_Displacement);
                if (NodeDisplacementMap != IntPtr.Zero)
                {
                    // The texture's blend constant carries the slot amount as a fraction.
                    displacement.GetAlphaBlendValues(out double weight, out _, out _, out _, out _);
                    DisplacementWeight = (float)weight;
                }
            }

            // A missing or non-bool parameter counts as false.
            IsShadowCatcher = renderMaterial.GetParameter("shadow-catcher") is bool shadowCatcher && shadowCatcher;
            return uber;
        }

        private void SetValue(Rpr.MaterialInput input, double value)
        {
            // The scalar is copied into three channels with alpha 1: a roughness of 0.4 becomes
            // (0.4, 0.4, 0.4, 1).
            Rpr.Check(Rpr.MaterialNodeSetInputFByKey(uber, input, (float)value, (float)value, (float)value, 1.0f));
        }

        private void SetColor(Rpr.MaterialInput input, Color4f color, LinearWorkflow workflow)
        {
            // The workflow's gamma is applied before the colour reaches the node.
            color = RprUtilities.ApplyPreprocessGamma(color, false, workflow);
            Rpr.Check(Rpr.MaterialNodeSetInputFByKey(uber, input, color.R, color.G, color.B, color.A));
        }

        /// <summary>
        /// Sets the colour inputs again with the gamma of the given workflow.
        /// </summary>
        public void ApplyLinearWorkflow(LinearWorkflow workflow)
        {
            // Before CreateMaterial there is no node and no simulation, so nothing is set.
            if (uber == IntPtr.Zero)
                return;
            var baseColor = pbr.BaseColor;
            // Base colour takes its alpha from the simulation's Alpha, not from the colour.
            SetColor(Rpr.MaterialInput.BASE_COLOR, new Color4f(baseColor.R, baseColor.G, baseColor.B, (float)pbr.Alpha), workflow);
            SetColor(Rpr.MaterialInput.EMISSION, pbr.Emission, workflow);
            SetColor(Rpr.MaterialInput.SUBSURFACE_COLOR, pbr.SubsurfaceScatteringColor, workflow);
        }

        /// <summary>
        /// Bakes the texture's file into an image node; IntPtr.Zero when there is no texture or it
        /// cannot be read.
        /// </summary>
        private IntPtr CreateImageNode(Texture texture, TextureType type)
        {
            // Textures without a file name produce no node.
            if (texture == null || string.IsNullOrEmpty(texture.FileName))
                return IntPtr.Zero;
            var renderTexture = RenderTexture.NewBitmapTexture(new SimulatedTexture(engine.Doc, texture), engine.Doc);
            var evaluator = renderTexture.CreateEvaluator(RenderTexture.TextureEvaluatorFlags.Normal);
            if (evaluator == null)
                return IntPtr.Zero;
            var image = RprTexture.CreateTexture(engine, renderTexture, evaluator, type, RprTexture.Flip.None, false, true);
            // Nothing is recorded when the image fails, so there is no texture to release.
            if (image.Img == IntPtr.Zero)
                return IntPtr.Zero;
            // The key is recorded only once the image exists, which keeps the releases in Dispose
            // balanced with what was taken.
            textures.Add(image.Crc);

            IntPtr node = CreateNode(engine.MaterialSystem, Rpr.MaterialNodeType.IMAGE_TEXTURE);
            nodes.Add(node);
            Rpr.Check(Rpr.MaterialNodeSetInputImageDataByKey(node, Rpr.MaterialInput.DATA, image.Img));
            return node;
        }

        public void Dispose()
        {
            // Each handle is copied to a local because ObjectDelete takes it by ref.
            for (int i = 0; i < nodes.Count; i++)
            {
                IntPtr node = nodes[i];
                Rpr.ObjectDelete(ref node);
            }
            nodes.Clear();
            // Releases each texture taken by CreateImageNode exactly once, then clears the list.
            textures.ForEach(crc => engine.ReleaseTexture(crc));
            textures.Clear();
        }
    }
}
