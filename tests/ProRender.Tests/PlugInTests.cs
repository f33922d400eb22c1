/*
 * Checks that loading the plug-in registers its realtime display mode, library material type and
 * library panel, and that the library holds three materials. It also runs the assembly's only
 * command and checks that the document's object and light counts stay as Host.Document creates
 * them.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Render;
using Rhino.UI;
using Xunit;

namespace ProRender.Tests
{
    public class PlugInTests
    {
        [Fact]
        public void OnLoadRegistersTheDisplayModeContentTypeAndPanel()
        {
            Assert.NotNull(Host.PlugIn);
            var mode = Assert.Single(RealtimeDisplayMode.RegisteredDisplayModes);
            Assert.Equal("ProRender", mode.Name);
            Assert.Equal(typeof(RprRealtimeDisplayMode), mode.RealtimeDisplayModeType);
            Assert.Contains(typeof(RprLibraryMaterial), RenderContent.RegisteredPlugInTypes);
            Assert.Equal("ProRender Material Library", Panels.RegisteredPanels[typeof(RprMaterialLibraryPanel).GUID]);
            // Three materials in all, matching the two in the second category plus Brushed Gold in
            // Metals.
            Assert.Equal(3, Host.PlugIn.MaterialLibrary.Library.categories.Sum(c => c.materials.Length));
        }

        [Fact]
        public void TheCommandSucceedsAndLeavesTheDocumentUnchanged()
        {
            var doc = Host.Document();
            // The command is found by reflection as the single Command subclass in the plug-in
            // assembly, and Single throws if there are none or several.
            var command = (Rhino.Commands.Command)Activator.CreateInstance(typeof(RprEngine).Assembly.GetTypes().Single(t => typeof(Rhino.Commands.Command).IsAssignableFrom(t)));
            Assert.Equal("ProRender", command.EnglishName);
            Assert.Equal(Result.Success, command.CallRunCommand(doc, RunMode.Interactive));
            // Two objects and three lights are the counts the same document reports in the render
            // tests, so the command added and removed nothing.
            Assert.Equal(2, doc.Objects.Count());
            Assert.Equal(3, doc.Lights.Count());
        }
    }
}
