/*
 * Turns a Rhino render environment into Radeon ProRender environment lights and images, and keeps
 * the native handles it creates until Destroy releases them. CreateLight asks CreateImage for an
 * image and wraps it in an environment light. CreateImage evaluates the environment's texture
 * child in spherical form, sending other projections through a projection-changer texture, and
 * falls back to a 1024x512 solid-color float image. AttachEnvironment records this light as an
 * override on another environment light, DetachEnvironment clears every recorded override, and
 * Destroy detaches before deleting anything. The static helpers build Rhino environments from one
 * color, a viewport wallpaper or two gradient colors.
 */
#pragma warning disable 1591 // missing XML comments


using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Render;
using Rhino.UI.Controls;

namespace ProRender
{
    /// <summary>
    /// Subclasses supply LightPtr and may replace the detach step through the HasCustomAttachDetach
    /// and CustomDetach hooks.
    /// </summary>
    abstract class RprEnvironment : ProRender.IEnvironment
    {
        protected RprEngine engine;
        /// <summary>
        /// Holds the CRC keys returned by RprTexture.CreateTexture, not native handles, so Destroy
        /// hands them back through engine.ReleaseTexture.
        /// </summary>
        protected List<uint> images = new List<uint>();
        /// <summary>
        /// Holds images made by SolidColorImage; this class owns them and deletes them directly
        /// with ObjectDelete.
        /// </summary>
        protected List<System.IntPtr> imagesWithoutRefs = new List<System.IntPtr>();
        /// <summary>
        /// Environment lights made by CreateLight, deleted in Destroy.
        /// </summary>
        protected List<System.IntPtr> environmentLights = new List<System.IntPtr>();
        /// <summary>
        /// Override slots set by AttachEnvironment, kept so that DetachEnvironment can reset each
        /// one.
        /// </summary>
        private List<RadeonProRender.Rpr.Light> Overrides = new List<RadeonProRender.Rpr.Light>();
        /// <summary>
        /// The environment light that the recorded overrides were set on; it is zero when nothing
        /// is attached.
        /// </summary>
        private System.IntPtr CurrentEnvironmentLight = System.IntPtr.Zero;


        public RprEnvironment(RprEngine Engine)
        {
            this.engine = Engine;
        }

        public void Destroy()
        {
            // Overrides are cleared first, while the lights and images they refer to still exist.
            DetachEnvironment();

            images.ForEach(i => engine.ReleaseTexture(i));
            images.Clear();
            imagesWithoutRefs.ForEach(i => RadeonProRender.Rpr.ObjectDelete(ref i));
            imagesWithoutRefs.Clear();
            environmentLights.ForEach(i => RadeonProRender.Rpr.ObjectDelete(ref i));
            environmentLights.Clear();
        }

        /// <summary>
        /// Creates a light based on the supplied environment's background projection.
        /// If no light is created, a result of IntPtr.Zero is returned.
        /// </summary>
        /// <param name="environment">The environment to base the light on.</param>
        /// <param name="usage">The usage of the environment.</param>
        /// <returns>A pointer to the created Environment light.</returns>
        protected System.IntPtr CreateLight(RenderEnvironment environment, RenderEnvironment.Usage usage)
        {
            // The image is made without flipping in either direction.
            System.IntPtr envImage = CreateImage(environment, usage, new RprTexture.Flip(false, false));
            // This guard stops an environment light from being made without an image.
            if (envImage == System.IntPtr.Zero) return System.IntPtr.Zero;

            System.IntPtr envLight = System.IntPtr.Zero;
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextCreateEnvironmentLight(engine.Context, out envLight));
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.EnvironmentLightSetImage(envLight, envImage));

            environmentLights.Add(envLight);
            return envLight;
        }

        public IntPtr CreateImage(RenderEnvironment environment, RenderEnvironment.Usage usage, RprTexture.Flip flip)
        {
            // The simulated environment supplies both the background projection and the texture
            // type used below.
            var simulated = environment.SimulateEnvironment(true);
            var projection = simulated.BackgroundProjection;
            // Only the texture child slot is read; without a texture the method falls through to a
            // solid-color image.
            RenderTexture renderTexture = environment.FindChild(environment.TextureChildSlotName) as RenderTexture;

            System.IntPtr envImage = System.IntPtr.Zero;
            if (renderTexture != null)
            {
                TextureEvaluator evaluator = GetEquirectangularEvaluator(renderTexture, projection);
                if (evaluator != null)
                {
                    var texType = simulated.BackgroundImage.Texture().TextureType;
                    RprTexture.Image image = RprTexture.CreateTexture(engine, renderTexture, evaluator, texType, flip, false, true);
                    // A zero image means texture creation failed, and the solid-color fallback
                    // below is used instead. On success the CRC is recorded so that Destroy can
                    // release it.
                    if (image.Img != System.IntPtr.Zero)
                    {
                        images.Add(image.Crc);
                        envImage = image.Img;
                    }
                }
            }

            if (envImage == System.IntPtr.Zero)
            {
                //We either had no texture, or couldn't create the texture. Use a solid color.
                envImage = SolidColorImage(environment);
            }
            return envImage;
        }

        /// <summary>
        /// Create a wrapper around a solid color environment. 
        /// </summary>
        /// <param name="environment">The environment whose background color is used.</param>
        /// <returns>A pointer to the created image.</returns>
        protected System.IntPtr SolidColorImage(RenderEnvironment environment)
        {
            var workflow = engine.Workflow;
            var simulated = environment.SimulateEnvironment(true);
            Color4f color = new Color4f(simulated.BackgroundColor);
            // Gamma is applied to the background color for the engine's workflow before it fills
            // the image.
            color = RprUtilities.ApplyPreprocessGamma(color, false, workflow);

            //create a solid color texture and attach it to the light
            var size = new System.Drawing.Size(1024, 512);
            // Four floats per pixel (RGBA): 1024 × 512 × 4 = 2,097,152 floats.
            float[] imageData = new float[size.Width * size.Height * 4];

            int totalPixels = size.Width * size.Height;
            for (int p = 0; p < totalPixels; p++)
            {
                imageData[p * 4] = color.R;
                imageData[p * 4 + 1] = color.G;
                imageData[p * 4 + 2] = color.B;
                imageData[p * 4 + 3] = color.A;
            }

            RadeonProRender.Rpr.ImageDesc imageDesc;
            imageDesc.Depth = 1u;
            imageDesc.Width = (uint)size.Width;
            imageDesc.Height = (uint)size.Height;
            // Each row takes 16 bytes per pixel, that is 4 components × 4-byte floats, so 16 ×
            // 1024 = 16384 bytes per row.
            imageDesc.RowPitch = (uint)(16 * size.Width);
            imageDesc.SlicePitch = 0u;

            RadeonProRender.Rpr.ImageFormat imageFormat;
            imageFormat.NumComponents = 4u;
            imageFormat.Type = 3u; //ImageFormat.Float32;

            //This is now freed below
            GCHandle dataHandle = GCHandle.Alloc(imageData, GCHandleType.Pinned);
            GCHandle bytesHandle = GCHandle.Alloc(imageDesc, GCHandleType.Pinned);
            IntPtr img = IntPtr.Zero;

            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.ContextCreateImage(engine.Context, imageFormat, bytesHandle.AddrOfPinnedObject(), dataHandle.AddrOfPinnedObject(), out img));
            dataHandle.Free();
            bytesHandle.Free();

            // The returned image is owned here and deleted in Destroy.
            imagesWithoutRefs.Add(img);
            return img;
        }

        private TextureEvaluator GetEquirectangularEvaluator(RenderTexture content, SimulatedEnvironment.BackgroundProjections projection)
        {
            // Spherical input already matches the equirectangular layout the environment light
            // uses, so the texture is evaluated as it is.
            if (projection == SimulatedEnvironment.BackgroundProjections.Spherical_Map)
            {
                //Already spherical, so no need to switch to equirectangular
                return content.CreateEvaluator(RenderTexture.TextureEvaluatorFlags.Normal);
            }
            // A copy is placed under the changer so that the caller's texture is not reparented.
            RenderContent contentCopy = content.MakeCopy();
            //create our new projection texture
            var texType = ContentUuids.ProjectionChangerTextureType;
            RenderContent changer = RenderContentType.NewContentFromTypeId(texType, content.DocumentAssoc);
            // Child and parameter edits are grouped between BeginChange and EndChange.
            changer.BeginChange(RenderContent.ChangeContexts.Ignore);
            changer.SetChild(contentCopy, Tex_Proj_Change_Input_Texture);
            // The changer maps the background's current projection onto spherical output. For
            // example, a planar wallpaper is reprojected to spherical.
            changer.SetParameter(Tex_Proj_Change_Projection_In, SimulatedEnvironment.StringFromProjection(projection));
            changer.SetParameter(Tex_Proj_Change_Projection_Out, SimulatedEnvironment.StringFromProjection(SimulatedEnvironment.BackgroundProjections.Spherical_Map));
            changer.EndChange();

            RenderTexture changerTex = (RenderTexture)changer;
            TextureEvaluator evaluator = changerTex.CreateEvaluator(RenderTexture.TextureEvaluatorFlags.Normal);
            // Only the changer content is disposed; the evaluator it produced is returned to the
            // caller.
            changer.Dispose();
            return evaluator;
        }

        #region static functions
        /// <summary>
        /// Builds a spherical environment that holds only a background color. It returns null if
        /// Rhino cannot make the basic environment.
        /// </summary>
        public static RenderEnvironment FromColor(System.Drawing.Color color)
        {
            RenderEnvironment obj = RenderEnvironment.NewBasicEnvironment(new SimulatedEnvironment());
            if (obj != null)
            {
                Color4f colorf = new Color4f(color);
                obj.SetParameter(Env_Background_Color, colorf);
                obj.SetParameter(Env_Background_Proj, Env_Proj_Spherical);
            }
            return obj;
        }

        public static RenderEnvironment FromWallpaper(ViewInfo view)
        {
            // A hidden wallpaper or an empty file name gives null, so callers must handle the case
            // of no environment.
            if (view.WallpaperHidden || string.IsNullOrEmpty(view.WallpaperFilename))
                return null;
            return EnvironmentFromWallpaper(view.WallpaperFilename);
        }

        private static RenderEnvironment EnvironmentFromWallpaper(string wallpaperFilename)
        {
            RenderEnvironment obj = RenderEnvironment.NewBasicEnvironment(new SimulatedEnvironment());
            if (obj != null)
            {
                // The bitmap texture gets the wallpaper path and goes into the "texture" slot,
                // which CreateImage later reads through TextureChildSlotName.
                RenderContent tex = RenderContentType.NewContentFromTypeId(ContentUuids.BitmapTextureType);
                if (tex != null)
                {
                    tex.SetParameter(Tex_Filename, wallpaperFilename);
                    obj.SetChild(tex, "texture");
                }
                // A planar projection is set, so CreateImage sends this texture through the
                // projection changer.
                obj.SetParameter(Env_Background_Proj, Env_Proj_Planer);
            }
            return obj;
        }

        public static RenderEnvironment FromColors(System.Drawing.Color color1, System.Drawing.Color color2)
        {
            RenderEnvironment obj = RenderEnvironment.NewBasicEnvironment(new SimulatedEnvironment());
            if (obj != null)
            {
                // The gradient texture gets both colors. It is also planar, so it is reprojected
                // when the image is made.
                RenderContent tex = RenderContentType.NewContentFromTypeId(ContentUuids.GradientTextureType);
                if (tex != null)
                {
                    Color4f color1f = new Color4f(color1);
                    Color4f color2f = new Color4f(color2);
                    tex.SetParameter(Tex_Two_Color_Color1, color1f);
                    tex.SetParameter(Tex_Two_Color_Color2, color2f);
                    obj.SetChild(tex, "texture");
                }
                obj.SetParameter(Env_Background_Proj, Env_Proj_Planer);
            }
            return obj;
        }
        #endregion

        private const string Env_Background_Color = "background-color";
        private const string Env_Background_Image = "background-image";
        private const string Env_Background_Proj = "background-projection";
        private const string Env_Proj_Spherical = "spherical";
        private const string Env_Proj_Planer = "planar";

        private const string Tex_Filename = "filename";
        private const string Tex_Two_Color_Color1 = "color-one";
        private const string Tex_Two_Color_Color2 = "color-two";

        private const string Tex_Proj_Change_Input_Texture = "input-texture";
        private const string Tex_Proj_Change_Projection_In = "input-projection";
        private const string Tex_Proj_Change_Projection_Out = "output-projection";
        private const string Projection_Equirect = "equirect";

        /// <summary>
        /// A zero value means this environment has no light; AttachEnvironment then records no
        /// override, and MakeSceneLight passes zero to the scene.
        /// </summary>
        public abstract System.IntPtr LightPtr { get; }

        public virtual void AttachEnvironment(RadeonProRender.Rpr.Light Override, System.IntPtr CurrentEnvironmentLight)
        {
            // The target light is stored even when no override is set, and DetachEnvironment
            // resets it to zero.
            this.CurrentEnvironmentLight = CurrentEnvironmentLight;
            // An override is set only when both lights exist and the engine runs at Ultra quality;
            // otherwise the call just remembers the target.
            if (this.CurrentEnvironmentLight != System.IntPtr.Zero && this.LightPtr != System.IntPtr.Zero
                && engine.Quality == RprEngine.RenderQuality.Ultra)
            {
                // The Override value, cast to uint, selects which override slot of the target
                // light receives this light.
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.EnvironmentLightSetEnvironmentLightOverride(this.CurrentEnvironmentLight, (uint)Override, this.LightPtr));
                Overrides.Add(Override);
            }
        }

        public void MakeSceneLight()
        {
            // Sets this environment's light as the scene's main environment light.
            RadeonProRender.Rpr.Check(RadeonProRender.Rpr.SceneSetEnvironmentLight(engine.Scene, this.LightPtr));
        }

        public void DetachEnvironment()
        {
            foreach (RadeonProRender.Rpr.Light Override in Overrides)
            {
                // Setting a slot to zero removes that override from the target light.
                RadeonProRender.Rpr.Check(RadeonProRender.Rpr.EnvironmentLightSetEnvironmentLightOverride(CurrentEnvironmentLight, (uint)Override, System.IntPtr.Zero));
            }
            Overrides.Clear();
            CurrentEnvironmentLight = System.IntPtr.Zero;

            if (HasCustomAttachDetach())
            {
                CustomDetach();
            }
        }
        /// <summary>
        /// Hooks for subclasses; by default DetachEnvironment skips CustomDetach, and CustomAttach
        /// is not called from this class.
        /// </summary>
        public virtual bool HasCustomAttachDetach() { return false; }
        public virtual void CustomAttach() {}
        public virtual void CustomDetach() {}
    }
}
