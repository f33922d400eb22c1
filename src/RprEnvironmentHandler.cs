/*
 * Keeps at most one environment per usage and pushes them to the renderer scene. Every change
 * follows the same order: detach all overrides and clear the scene's environment light, destroy or
 * replace the entry, then attach everything again. That order means no override or scene light
 * still refers to a light that has just been destroyed. When attaching, the skylight is the scene
 * light if there is one, else the background is. The reflection environment and a separate
 * background are then attached to it as overrides.
 */
using System;
using System.Collections.Generic;
using RadeonProRender;
using Rhino.Render;

namespace ProRender
{
    /// <summary>
    /// Keeps one environment per usage. The skylight is the scene's environment light, else the
    /// background is; the reflection environment overrides the scene light's reflection and
    /// refraction, and a background that is not the scene light overrides its background.
    /// </summary>
    class RprEnvironmentHandler
    {
        private readonly RprEngine engine;
        /// <summary>
        /// Each usage key holds one entry. Remove destroys the old entry before it is dropped or
        /// replaced.
        /// </summary>
        private readonly Dictionary<RenderEnvironment.Usage, IEnvironment> environments = new Dictionary<RenderEnvironment.Usage, IEnvironment>();

        public RprEnvironmentHandler(RprEngine engine)
        {
            this.engine = engine;
        }

        public void UpdateEnvironment(RenderEnvironment environment, RenderEnvironment.Usage usage)
        {
            // Detaching first clears every reference to the old light before Remove destroys it.
            DetachAll();
            Remove(usage);
            // Any other usage leaves this null, so the call only removes that usage.
            IEnvironment created = null;
            if (usage == RenderEnvironment.Usage.Skylighting)
            {
                var skylight = new RprSkylightEnvironment(engine);
                // A failed Create destroys the half-built light, and the usage stays empty.
                if (skylight.Create(environment))
                    created = skylight;
                else
                    skylight.Destroy();
            }
            else if (usage == RenderEnvironment.Usage.ReflectionAndRefraction || usage == RenderEnvironment.Usage.Background)
            {
                // Background and reflection usages are both built as reflect-refract environments.
                var reflectRefract = new RprReflectRefractEnvironment(engine);
                if (reflectRefract.Create(environment))
                    created = reflectRefract;
                else
                    reflectRefract.Destroy();
            }
            if (created != null)
                environments[usage] = created;
            // Also reattaches the environments of the usages that were not changed.
            AttachAll();
        }

        public void DeleteEnvironment(RenderEnvironment.Usage usage)
        {
            DetachAll();
            Remove(usage);
            AttachAll();
        }

        public void Destroy()
        {
            DetachAll();
            foreach (var environment in environments.Values)
                environment.Destroy();
            environments.Clear();
        }

        private IEnvironment Get(RenderEnvironment.Usage usage)
        {
            return environments.TryGetValue(usage, out var environment) ? environment : null;
        }

        private void Remove(RenderEnvironment.Usage usage)
        {
            // Does nothing when the usage has no entry.
            Get(usage)?.Destroy();
            environments.Remove(usage);
        }

        /// <summary>
        /// Overrides are cleared before any environment light is deleted or replaced.
        /// </summary>
        private void DetachAll()
        {
            foreach (var environment in environments.Values)
                environment.DetachEnvironment();
            Rpr.Check(Rpr.SceneSetEnvironmentLight(engine.Scene, IntPtr.Zero));
        }

        private void AttachAll()
        {
            var background = Get(RenderEnvironment.Usage.Background);
            // With only a background set, the background becomes the scene light, and the check
            // further down then skips attaching it to itself as an override.
            var sceneLight = Get(RenderEnvironment.Usage.Skylighting) ?? background;
            // With neither a skylight nor a background, a reflection environment stays unattached.
            if (sceneLight == null)
                return;

            sceneLight.MakeSceneLight();
            if (sceneLight.HasCustomAttachDetach())
                sceneLight.CustomAttach();

            var reflectRefract = Get(RenderEnvironment.Usage.ReflectionAndRefraction);
            if (reflectRefract != null)
            {
                // Both overrides point at the same scene light handle.
                reflectRefract.AttachEnvironment(Rpr.Light.OVERRIDE_REFLECTION, sceneLight.LightPtr);
                reflectRefract.AttachEnvironment(Rpr.Light.OVERRIDE_REFRACTION, sceneLight.LightPtr);
                if (reflectRefract.HasCustomAttachDetach())
                    reflectRefract.CustomAttach();
            }
            // This compares references: a background that already is the scene light gets no
            // override.
            if (background != null && background != sceneLight)
            {
                background.AttachEnvironment(Rpr.Light.OVERRIDE_BACKGROUND, sceneLight.LightPtr);
                if (background.HasCustomAttachDetach())
                    background.CustomAttach();
            }
        }
    }
}
