/*
 * Drives realtime renders of the Host.Document scene through View and inspects what reaches the
 * RPR context through Host.List and Host.Value. View's second argument is the pass limit. Limits
 * of one million or more keep the render running while assertions run, and leaving the using block
 * shuts the render down. The facts cover the same range of behaviour: scene translation, live
 * document edits, clipping and render settings, lock, pause and resize, device and thread
 * settings, the hybrid low-memory path, texture baking sizes and empty meshes. Tests that change
 * plug-in settings restore them in finally blocks so later tests see the defaults.
 */
using System;
using System.Linq;
using ProRender;
using RadeonProRender;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Xunit;
using QueueLight = Rhino.Render.ChangeQueue.Light;

namespace ProRender.Tests
{
    public class RenderTests
    {
        [Fact]
        public void TheDocumentRendersToThePassLimitAndShutdownEmptiesTheContext()
        {
            // A pass limit of 40 lets the render finish quickly.
            using (var view = new View(Host.Document(), 40))
            {
                Assert.True(view.Started);
                Assert.Equal("ProRender", view.Mode.HudProductName());
                // Two base meshes, their two instances, the ground plane and the rectangular light.
                Assert.Equal(6, Host.List(Rpr.ContextInfo.LIST_CREATED_SHAPES).Length);
                // Point, spot and the background's environment light.
                Assert.Equal(3, Host.List(Rpr.ContextInfo.LIST_CREATED_LIGHTS).Length);
                // Assertions on the finished state wait until the mode reports completion.
                Host.WaitUntil(view.Mode.IsCompleted);
                Assert.Equal(40, view.Mode.HudLastRenderedPass());
                Assert.Equal("Rendering", view.Mode.HudCustomStatusText());
                // The capture progress reaches 1.0 once all 40 of 40 passes are done.
                Assert.Equal(1.0, view.Mode.CaptureProgress());
                Assert.True(view.Mode.IsFrameBufferAvailable(view.Info));
                // The solid red background is what the stand-in accumulates.
                var rgba = view.Window.ChannelValues(RenderWindow.StandardChannels.RGBA);
                Assert.Equal(new[] { 1f, 0f, 0f, 1f }, rgba.Take(4).Select(v => (float)Math.Round(v, 3)));
                Assert.Equal("40 / 40", view.Window.ProgressText);
                Assert.True(view.Mode.RedrawRequests > 0);
            }
            // Once the view is disposed, no RPR context is left alive.
            Assert.Empty(Rpr.Contexts());
        }

        [Fact]
        public void InstancesCarryTheirMaterialsAndTheGroundPlaneCanBeShadowOnly()
        {
            var doc = Host.Document();
            var settings = doc.RenderSettings;
            // The settings are written back to the document so the change reaches the render.
            settings.GroundPlane.ShadowOnly = true;
            doc.RenderSettings = settings;
            using (var view = new View(doc, 1000000))
            {
                var attached = Host.Value<IntPtr[]>(Host.Scene, "Shapes");
                // This collects the base colour of every attached shape that has a material, so
                // both instance colours can be found.
                var colours = attached.Select(s => Host.Value<IntPtr>(s, "Material")).Where(m => m != IntPtr.Zero)
                    .Select(m => Host.Value<float[]>(m, "BASE_COLOR")).Where(c => c != null).Select(c => string.Join(",", c)).ToList();
                Assert.Contains("1,0,0,1", colours);
                Assert.Contains("0,0,1,1", colours);
                // The ground is the only shadow-catcher shape and gets no material.
                var ground = attached.Single(s => Host.Value<bool>(s, "ShadowCatcher"));
                Assert.Equal(IntPtr.Zero, Host.Value<IntPtr>(ground, "Material"));
                // Vertices are flat xyz triples, so dividing by 3 counts points. 10201 is a 101 ×
                // 101 grid.
                Assert.Equal(10201, Host.Value<float[]>(ground, "Vertices").Length / 3);
            }
        }

        [Fact]
        public void EachKindOfLightBecomesItsRendererObject()
        {
            var doc = Host.Document();
            var settings = doc.RenderSettings;
            // Enabling the sun adds one directional light, and the camera-directional light adds
            // the other.
            settings.Sun.Enabled = true;
            doc.RenderSettings = settings;
            doc.Lights.Add(new Rhino.Geometry.Light { LightStyle = LightStyle.WorldLinear, Location = Point3d.Origin, Direction = Vector3d.ZAxis, Length = new Vector3d(0, 0, 2), Width = new Vector3d(0.1, 0, 0) });
            // Camera-based: one unit in front of the camera, shining along the view.
            doc.Lights.Add(new Rhino.Geometry.Light { LightStyle = LightStyle.CameraDirectional, Location = new Point3d(0, 0, -1), Direction = new Vector3d(0, 0, -1) });
            using (var view = new View(doc, 1000000))
            {
                var kinds = Host.Value<IntPtr[]>(Host.Scene, "Lights").Select(l => Host.Value<string>(l, "Kind")).OrderBy(k => k).ToArray();
                // Sorted kinds: sun and camera-directional give the two "Directional" entries. The
                // linear light is not a light here but a shape.
                Assert.Equal(new[] { "Directional", "Directional", "Point", "Spot" }, kinds);
                // Its location is the camera's (0, -20, 5) moved one unit along the view direction.
                Assert.Single(Host.Value<IntPtr[]>(Host.Scene, "Lights").Select(l => Host.Value<float[]>(l, "Transform")),
                    t => Math.Abs(t[12]) < 1e-3 && Math.Abs(t[13] + 19.0299) < 1e-3 && Math.Abs(t[14] - 4.7575) < 1e-3);
                // Ground plane, two instances, the rectangular and the linear light's shapes.
                Assert.Equal(5, Host.Value<IntPtr[]>(Host.Scene, "Shapes").Length);
            }
        }

        [Fact]
        public void DocumentEditsReachTheRunningRender()
        {
            var doc = Host.Document();
            using (var view = new View(doc, 100000000))
            {
                // The first object is the plane. Raising it by 3 shows up as translation element
                // 14 of some shape.
                var plane = doc.Objects.First();
                doc.Objects.Transform(plane.Id, Transform.Translation(new Vector3d(0, 0, 3)));
                Assert.Contains(Host.Value<IntPtr[]>(Host.Scene, "Shapes"), s => Host.Value<float[]>(s, "Transform")?[14] == 3);

                // The parameter change is bracketed by BeginChange and EndChange so it is reported
                // to the running render as one edit.
                plane.RenderMaterial.BeginChange(RenderContent.ChangeContexts.Program);
                plane.RenderMaterial.SetParameter("diffuse", new Rhino.Display.Color4f(0, 1, 0, 1));
                plane.RenderMaterial.EndChange();
                var colours = Host.Value<IntPtr[]>(Host.Scene, "Shapes").Select(s => Host.Value<IntPtr>(s, "Material")).Where(m => m != IntPtr.Zero)
                    .Select(m => string.Join(",", Host.Value<float[]>(m, "BASE_COLOR") ?? new float[0]));
                Assert.Contains("0,1,0,1", colours);

                doc.Objects.Delete(plane.Id);
                // Deleting the plane leaves two shapes fewer than the six an unedited scene
                // creates.
                Assert.Equal(4, Host.List(Rpr.ContextInfo.LIST_CREATED_SHAPES).Length);

                var spot = doc.Lights.Single(l => l.IsSpotLight);
                // Changing the spot to world-directional and deleting the point light leaves one
                // directional light.
                doc.Lights.Modify(spot.Id, new Rhino.Geometry.Light { LightStyle = LightStyle.WorldDirectional });
                doc.Lights.Delete(doc.Lights.Single(l => l.LightStyle == LightStyle.WorldPoint).Id);
                var kinds = Host.Value<IntPtr[]>(Host.Scene, "Lights").Select(l => Host.Value<string>(l, "Kind"));
                Assert.Equal(new[] { "Directional" }, kinds);
            }
        }

        [Fact]
        public void ClippingPlanesAndRenderSettingsReachTheContextAtUltra()
        {
            var doc = Host.Document();
            // A plane through (0, 0, 1) with normal +Z has d = −n·p = −1, giving (0, 0, 1, −1).
            doc.Objects.AddClippingPlane(new Plane(new Point3d(0, 0, 1), Vector3d.ZAxis));
            var settings = doc.RenderSettings;
            // MaxDepth in the user dictionary becomes the context's recursion limit, while the
            // diffuse depth stays at 2.
            settings.UserDictionary.Set("MaxDepth", 5);
            doc.RenderSettings = settings;
            using (var view = new View(doc, 1000000))
            {
                Assert.Equal(new[] { 0f, 0f, 1f, -1f }, Host.Value<float[]>(Host.Context, "CuttingPlane0"));
                Assert.Equal(5u, Host.Value<uint>(Host.Context, "MAX_RECURSION"));
                Assert.Equal(2u, Host.Value<uint>(Host.Context, "MAX_DEPTH_DIFFUSE"));
            }
        }

        [Fact]
        public void LockHoldsChangesBackPauseHoldsPassesAndResizeRestarts()
        {
            var doc = Host.Document();
            using (var view = new View(doc, 100000000))
            {
                var mode = view.Mode;
                // While locked, adding a mesh leaves the shape count at 6. Unlocking applies the
                // held change, giving 8 shapes, and restarts the render with a later start time.
                mode.CallHudButton(RealtimeDisplayMode.HudButton.Lock);
                Assert.True(mode.HudRendererLocked());
                var started = mode.HudStartTime();
                doc.Objects.AddMesh(Mesh.CreateFromPlane(Plane.WorldXY, new Interval(0, 1), new Interval(0, 1), 1, 1), null);
                Assert.Equal(6, Host.List(Rpr.ContextInfo.LIST_CREATED_SHAPES).Length);
                mode.CallHudButton(RealtimeDisplayMode.HudButton.Unlock);
                Assert.False(mode.HudRendererLocked());
                Assert.Equal(8, Host.List(Rpr.ContextInfo.LIST_CREATED_SHAPES).Length);
                Assert.True(mode.HudStartTime() > started);

                mode.CallHudButton(RealtimeDisplayMode.HudButton.Pause);
                Assert.True(mode.HudRendererPaused());
                // The first sleep lets a pass in progress finish. The pass count must then stay
                // still over the second sleep.
                System.Threading.Thread.Sleep(50);
                int paused = mode.HudLastRenderedPass();
                System.Threading.Thread.Sleep(100);
                Assert.Equal(paused, mode.HudLastRenderedPass());
                mode.CallHudButton(RealtimeDisplayMode.HudButton.Play);
                // More than 5000 extra passes after Play shows rendering resumed. The limit of
                // 100000000 leaves room for that.
                Host.WaitUntil(() => mode.HudLastRenderedPass() > paused + 5000);

                int before = mode.HudLastRenderedPass();
                // A resize restarts the render, so the pass count falls below its value before the
                // resize.
                Assert.True(mode.OnRenderSizeChanged(20, 10));
                Host.WaitUntil(() => mode.HudLastRenderedPass() < before);
                Assert.Equal(new System.Drawing.Size(20, 10), view.Window.Size());
                // Every framebuffer is recreated at the new width of 20, and there are still eight
                // of them.
                Assert.All(Host.List(Rpr.ContextInfo.LIST_CREATED_FRAMEBUFFERS), fb => Assert.Equal(20, Host.Value<int>(fb, "Width")));
                Assert.Equal(8, Host.List(Rpr.ContextInfo.LIST_CREATED_FRAMEBUFFERS).Length);
            }
        }

        [Fact]
        public void NoPassLimitRendersAThousandPasses()
        {
            // A pass limit of −1 means no user limit, yet the render stops at 1000 passes.
            using (var view = new View(Host.Document(), -1))
            {
                Host.WaitUntil(view.Mode.IsCompleted);
                Assert.Equal(1000, view.Mode.LastRenderedPass());
            }
        }

        [Fact]
        public void DeviceThreadsIterationsAndTraceComeFromTheSettings()
        {
            // These are plug-in-wide settings, so the finally block restores the device, the
            // iterations and tracing for other tests.
            var settings = Host.PlugIn.Settings;
            try
            {
                // Device value 0 is the CPU entry, as the CPU-only list in
                // TheDefaultDeviceIsTheFirstGpu shows, so the context is created with ENABLE_CPU.
                settings.SetInteger(RprDataConstants.RenderDevice, 0);
                settings.SetInteger(RprDataConstants.MaxThreads, 3);
                settings.SetInteger(RprDataConstants.ContextIterations, 8);
                Host.PlugIn.ProRenderTraceEnabled = true;
                using (var view = new View(Host.Document(), 1000000))
                {
                    // Tracing is read with IntPtr.Zero, so it is a global setting rather than a
                    // setting of one context.
                    Assert.Equal(1u, Host.Value<uint>(IntPtr.Zero, "TRACING_ENABLED"));
                    Assert.True(Host.Value<Rpr.CreationFlags>(Host.Context, "Flags").HasFlag(Rpr.CreationFlags.ENABLE_CPU));
                    Assert.Equal(3L, Host.Value<long>(Host.Context, "Property310"));
                    // The iteration count is read only after more than 100 passes.
                    Host.WaitUntil(() => view.Mode.HudLastRenderedPass() > 100);
                    Assert.Equal(8u, Host.Value<uint>(Host.Context, "ITERATIONS"));
                }

                RhinoApp.CommandHistory.Clear();
                // Quality 1 with the CPU device does not start. The message goes to the command
                // history and no context remains.
                using (var view = new View(Host.Document(quality: 1), 42))
                    Assert.False(view.Started);
                Assert.Contains("Hybrid rendering requires using a GPU", RhinoApp.CommandHistory);
                Assert.Empty(Rpr.Contexts());
            }
            finally
            {
                settings.SetInteger(RprDataConstants.RenderDevice, RprDeviceHelper.GetDefaultDevice(RprDeviceHelper.DeviceList));
                settings.SetInteger(RprDataConstants.ContextIterations, RprDataConstants.ContextIterationsDefault);
                Host.PlugIn.ProRenderTraceEnabled = false;
            }
        }

        [Fact]
        public void BelowUltraOnAGpuTheLowMemoryCreationDataIsSent()
        {
            // The low-memory option is turned off again in finally so later renders are
            // unaffected.
            Host.PlugIn.Settings.SetBool(RprDataConstants.HybridLowMemory, true);
            try
            {
                // Quality 1 on the default GPU device starts, sends the extra creation data and
                // sets Y_FLIP.
                using (var view = new View(Host.Document(quality: 1), 10))
                {
                    Assert.True(view.Started);
                    Assert.NotEqual(0L, Host.Value<long>(Host.Context, "Property5634"));
                    Assert.NotEqual(0L, Host.Value<long>(Host.Context, "Property5633"));
                    Assert.Equal(1u, Host.Value<uint>(Host.Context, "Y_FLIP"));
                    Host.WaitUntil(view.Mode.IsCompleted);
                    Assert.Equal(10, view.Mode.HudLastRenderedPass());
                }
            }
            finally
            {
                Host.PlugIn.Settings.SetBool(RprDataConstants.HybridLowMemory, false);
            }
        }

        [Fact]
        public void TheDefaultDeviceIsTheFirstGpu()
        {
            // The default device is the first GPU's flag. A list holding only the CPU falls back
            // to that entry's value, 0.
            Assert.Equal((int)Rpr.CreationFlags.ENABLE_GPU0, RprDeviceHelper.GetDefaultDevice(RprDeviceHelper.DeviceList));
            var cpuOnly = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>> { new("CPU", 0) }.AsReadOnly();
            Assert.Equal(0, RprDeviceHelper.GetDefaultDevice(cpuOnly));
        }

        [Theory]
        [InlineData(0, 2048)]
        [InlineData(1, 4096)]
        [InlineData(2, 8192)]
        [InlineData(3, 16384)]
        [InlineData(9, 2048)]
        public void TheBakingSizeFollowsTheTextureBakingQuality(int quality, int size)
        {
            // Quality 0–3 doubles the size from 2048 to 16384. An out-of-range value such as 9
            // falls back to 2048.
            var doc = Host.Document();
            var settings = doc.RenderSettings;
            settings.UserDictionary.Set(RprDataConstants.TextureBakingQuality, quality);
            doc.RenderSettings = settings;
            var window = RenderWindow.Create(new System.Drawing.Size(4, 4));
            var view = new ViewInfo(new ViewportInfo());
            // The engine and change queue are built directly, without a View, so the baking hooks
            // can be called on their own.
            var engine = new RprRealtimeEngine(new RprRealtimeDisplayMode(), doc, view, window);
            var queue = new RprChangeQueue(Host.PlugIn.Id, doc.RuntimeSerialNumber, view, null, engine, false);
            Assert.Equal(size, queue.CallBakingSize(doc.Objects.First(), null, TextureType.Color));
            // Baking covers every function except WCS-based mappings.
            Assert.Equal(Rhino.Render.ChangeQueue.BakingFunctions.All & ~Rhino.Render.ChangeQueue.BakingFunctions.WcsBasedMappings, queue.CallBakeFor());
        }

        [Fact]
        public void MeshesWithoutFacesMakeNoShape()
        {
            // A mesh with no faces produces IntPtr.Zero even with a zero context handle.
            Assert.Equal(IntPtr.Zero, new RprMeshConverter(new Mesh()).CreateMesh(IntPtr.Zero));
        }
    }
}
