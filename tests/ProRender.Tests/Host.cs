/*
 * Shared helpers the render tests use to drive the plug-in without a user interface. They load the
 * plug-in once and build a fixed headless scene. They also read native renderer state back through
 * Rpr.Inspect. View creates the ProRender realtime display mode on a document, and tests then
 * query the single context, its scene and that scene's environment light. Tests run serially,
 * which keeps that single context unambiguous.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using ProRender;
using RadeonProRender;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.Render;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProRender.Tests
{
    /// <summary>The host's part: loads the plug-in once, builds documents and runs the display mode.</summary>
    static class Host
    {
        /// <summary>
        /// Runs once per test process, before any Host member is used. It finds the one PlugIn
        /// subclass next to RprEngine and calls its OnLoad.
        /// </summary>
        static Host()
        {
            var type = typeof(RprEngine).Assembly.GetTypes().Single(t => typeof(PlugIn).IsAssignableFrom(t));
            string error = "";
            ((PlugIn)Activator.CreateInstance(type)).CallOnLoad(ref error);
        }

        public static ProRenderPlugIn PlugIn => ProRenderPlugIn.Instance;

        /// <summary>
        /// The scene has a red plane, a blue cylinder, point, spot and rectangular lights, and a
        /// red ground plane. Its background runs from red at the top to blue at the bottom, with
        /// the quality stored under "RenderQuality".
        /// </summary>
        public static RhinoDoc Document(BackgroundStyle style = BackgroundStyle.SolidColor, int quality = 3)
        {
            var doc = RhinoDoc.CreateHeadless(null);
            var red = RenderMaterial.CreateBasicMaterial(new Material { Name = "Red", DiffuseColor = Color.Red }, doc);
            var blue = RenderMaterial.CreateBasicMaterial(new Material { Name = "Blue", DiffuseColor = Color.Blue }, doc);
            doc.Objects.AddMesh(Mesh.CreateFromPlane(Plane.WorldXY, new Interval(-1, 1), new Interval(-1, 1), 1, 1), red);
            doc.Objects.AddMesh(Mesh.CreateFromCylinder(new Cylinder(new Circle(Plane.WorldXY, 1), 2), 1, 8), blue);
            doc.Lights.Add(new Rhino.Geometry.Light { LightStyle = LightStyle.WorldPoint, Location = new Point3d(0, 0, 5) });
            doc.Lights.Add(new Rhino.Geometry.Light { LightStyle = LightStyle.WorldSpot, Location = new Point3d(2, 2, 5) });
            doc.Lights.Add(new Rhino.Geometry.Light { LightStyle = LightStyle.WorldRectangular, Location = new Point3d(0, 0, 4), Width = Vector3d.XAxis, Length = Vector3d.YAxis });
            var settings = doc.RenderSettings;
            settings.GroundPlane.Enabled = true;
            settings.GroundPlane.Material = red;
            settings.BackgroundStyle = style;
            settings.BackgroundColorTop = Color.FromArgb(255, 0, 0);
            settings.BackgroundColorBottom = Color.FromArgb(0, 0, 255);
            settings.UserDictionary.Set("RenderQuality", quality);
            doc.RenderSettings = settings;
            return doc;
        }

        /// <summary>
        /// Polls every 5 ms and fails the test through Assert once 30 seconds pass without the
        /// condition holding.
        /// </summary>
        public static void WaitUntil(Func<bool> condition)
        {
            var end = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Single throws unless exactly one renderer context exists.
        /// </summary>
        public static IntPtr Context => Rpr.Contexts().Single();

        /// <summary>
        /// The first call only reports the list's size in bytes. For example, 32 bytes gives four
        /// handles on 64-bit.
        /// </summary>
        public static IntPtr[] List(Rpr.ContextInfo list)
        {
            Rpr.ContextGetInfo(Context, list, 0, IntPtr.Zero, out long size);
            var handles = new IntPtr[size / IntPtr.Size];
            // The array is pinned so the native call can write into it, then released.
            var pinned = System.Runtime.InteropServices.GCHandle.Alloc(handles, System.Runtime.InteropServices.GCHandleType.Pinned);
            Rpr.ContextGetInfo(Context, list, size, pinned.AddrOfPinnedObject(), out _);
            pinned.Free();
            return handles;
        }

        /// <summary>
        /// Returns default when the key is absent. A value of another type makes the cast throw.
        /// </summary>
        public static T Value<T>(IntPtr handle, string key) => Rpr.Inspect(handle).TryGetValue(key, out var v) ? (T)v : default;

        public static IntPtr Scene => Value<IntPtr>(Context, "Scene");

        /// <summary>The scene's environment light.</summary>
        public static IntPtr SceneLight => Value<IntPtr>(Scene, "EnvironmentLight");

        /// <summary>The mean colour of a light's image, rounded.</summary>
        public static float[] Colour(IntPtr light) => Value<float[]>(Value<IntPtr>(light, "Image"), "Mean").Select(c => (float)Math.Round(c, 2)).ToArray();
    }

    /// <summary>A view in the ProRender display mode, shut down on dispose.</summary>
    sealed class View : IDisposable
    {
        /// <summary>
        /// The realtime display mode registered as "ProRender", created anew for each view.
        /// </summary>
        public readonly RealtimeDisplayMode Mode;
        /// <summary>
        /// The 16×12 window matches the size passed to StartRenderer.
        /// </summary>
        public readonly RenderWindow Window = RenderWindow.Create(new Size(16, 12));
        public readonly ViewInfo Info = new ViewInfo(new ViewportInfo());
        /// <summary>
        /// Whether StartRenderer succeeded, which decides if Dispose has a renderer to shut down.
        /// </summary>
        public readonly bool Started;

        public View(RhinoDoc doc, int passes)
        {
            // Single throws unless exactly one registered display mode is named "ProRender".
            var info = RealtimeDisplayMode.RegisteredDisplayModes.Single(m => m.Name == "ProRender");
            Mode = (RealtimeDisplayMode)Activator.CreateInstance(info.RealtimeDisplayModeType);
            // CreateWorld must come before StartRenderer. The passes value sets how many realtime
            // passes the mode runs.
            Mode.CreateWorld(doc, Info, new DisplayPipelineAttributes { RealtimeRenderPasses = passes });
            Started = Mode.StartRenderer(16, 12, doc, Info, Info.Viewport, false, Window);
        }

        public void Dispose()
        {
            if (Started)
                Mode.ShutdownRenderer();
        }
    }
}
