/*
 * Checks how the document's background, environment and skylight settings end up in the renderer's
 * environment light and its reflection, refraction and background overrides. Each test builds the
 * shared two-mesh scene through Host, opens a View, then changes render settings through Change.
 * After each change it reads the resulting light back from the inspected native objects. Colours
 * are compared as rounded mean image colours.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using RadeonProRender;
using Rhino;
using Rhino.Render;
using Xunit;

namespace ProRender.Tests
{
    public class EnvironmentTests
    {
        /// <summary>
        /// Wraps a single colour in a basic render environment. The Lime, Blue and default red
        /// values used below can then be told apart in the light's mean colour.
        /// </summary>
        static RenderEnvironment Environment(Color color) => RenderEnvironment.NewBasicEnvironment(new SimulatedEnvironment { BackgroundColor = color });

        /// <summary>
        /// The settings object is edited and then assigned back, because RhinoCommon commits
        /// RenderSettings edits only on assignment.
        /// </summary>
        static void Change(RhinoDoc doc, Action<RenderSettings> change)
        {
            var settings = doc.RenderSettings;
            change(settings);
            doc.RenderSettings = settings;
        }

        [Fact]
        public void EachBackgroundStyleBecomesTheSceneLight()
        {
            var doc = Host.Document();
            doc.CurrentEnvironment.ForBackground = Environment(Color.Lime);
            using (var view = new View(doc, 100000000))
            {
                // The document starts in SolidColor style with a red top colour, so the light's
                // mean is pure red.
                Assert.Equal(new[] { 1f, 0f, 0f }, Host.Colour(Host.SceneLight));

                Change(doc, s => s.BackgroundStyle = BackgroundStyle.Gradient);
                var image = Host.Value<IntPtr>(Host.SceneLight, "Image");
                // The pixels hold four floats each. In the first pixel, index 2 is blue and index
                // 0 is red. The last pixel starts at Length-4 (red), and Length-2 is its blue.
                var data = Host.Value<float[]>(image, "Data");
                // The gradient runs from the bottom colour (blue) in the first row to the top colour (red) in the last.
                Assert.True(data[2] > 0.99f && data[0] < 0.01f);
                Assert.True(data[data.Length - 4] > 0.99f && data[data.Length - 2] < 0.01f);

                Change(doc, s => s.BackgroundStyle = BackgroundStyle.Environment);
                // Environment style takes the ForBackground environment set above, which is Lime,
                // so the mean is pure green.
                Assert.Equal(new[] { 0f, 1f, 0f }, Host.Colour(Host.SceneLight));

                view.Info.WallpaperFilename = Path.Combine(Host.PlugIn.MaterialLibrary.LibraryPath, "Checker_Plastic", "checker.bmp");
                Change(doc, s => s.BackgroundStyle = BackgroundStyle.WallpaperImage);
                // The wallpaper image replaces the environment image, and the test expects its
                // width of 4.
                Assert.Equal(4, Host.Value<int>(Host.Value<IntPtr>(Host.SceneLight, "Image"), "Width"));
            }
        }

        [Fact]
        public void TheSkylightIsTheSceneLightWithTheReflectionAndBackgroundAsOverrides()
        {
            var doc = Host.Document();
            doc.CurrentEnvironment.ForLighting = Environment(Color.Lime);
            doc.CurrentEnvironment.ForReflectionAndRefraction = Environment(Color.Blue);
            Change(doc, s => s.Skylight.Enabled = true);
            using (var view = new View(doc, 100000000))
            {
                // With the skylight on, the main light shows the lighting environment (Lime), not
                // the background.
                Assert.Equal(new[] { 0f, 1f, 0f }, Host.Colour(Host.SceneLight));
                var overrides = Host.Value<System.Collections.Generic.Dictionary<Rpr.Light, IntPtr>>(Host.SceneLight, "Overrides");
                Assert.Equal(new[] { 0f, 0f, 1f }, Host.Colour(overrides[Rpr.Light.OVERRIDE_REFLECTION]));
                // Reflection and refraction share one handle rather than getting two lights.
                Assert.Equal(overrides[Rpr.Light.OVERRIDE_REFLECTION], overrides[Rpr.Light.OVERRIDE_REFRACTION]);
                // The background override carries the solid red background.
                Assert.Equal(new[] { 1f, 0f, 0f }, Host.Colour(overrides[Rpr.Light.OVERRIDE_BACKGROUND]));

                Change(doc, s => s.Skylight.Enabled = false);
                // Turning the skylight off makes the background the main light again. Its override
                // is dropped, while reflection and refraction stay.
                Assert.Equal(new[] { 1f, 0f, 0f }, Host.Colour(Host.SceneLight));
                overrides = Host.Value<System.Collections.Generic.Dictionary<Rpr.Light, IntPtr>>(Host.SceneLight, "Overrides");
                Assert.Equal(new[] { Rpr.Light.OVERRIDE_REFLECTION, Rpr.Light.OVERRIDE_REFRACTION }, overrides.Keys.OrderBy(k => k));
                // Point, spot, the background and the reflection environment's lights.
                Assert.Equal(4, Host.List(Rpr.ContextInfo.LIST_CREATED_LIGHTS).Length);
            }
        }

        [Fact]
        public void ALinearWorkflowChangeReappliesTheEnvironments()
        {
            var doc = Host.Document();
            Change(doc, s => s.BackgroundColorTop = Color.FromArgb(128, 128, 128));
            using (var view = new View(doc, 100000000))
            {
                // A top colour of 128/255 ≈ 0.502 raised to 2.2 gives ≈ 0.22. Setting the gamma to
                // 1 below leaves it at 0.50.
                Assert.Equal(0.22f, Host.Colour(Host.SceneLight)[0]);
                Change(doc, s => s.LinearWorkflow.PreProcessGamma = 1.0f);
                Assert.Equal(0.5f, Host.Colour(Host.SceneLight)[0]);
            }
        }
    }
}
