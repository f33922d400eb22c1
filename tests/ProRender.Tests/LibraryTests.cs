/*
 * Exercises the material library panel and the library material type in a headless Rhino document.
 * The helpers are used in order: Open finds the panel, Item picks a tree node, Select and Import
 * drive the Eto controls by calling their callbacks directly, and Imported chains all of them for
 * one material. The facts then check several things: the panel's labels and preview, the fields
 * parsed from each material's XML, the simulated PBR material before and after Make Custom, the UI
 * sections and combo-box slot parameters, and how library values and texture paths are parsed.
 */
using System;
using System.IO;
using System.Linq;
using Eto;
using Eto.Forms;
using RadeonProRender;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.UI;
using Rhino.UI.Controls;
using Xunit;

namespace ProRender.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// The panel is looked up by its type's GUID together with the document's runtime serial
        /// number. If the plug-in is not loaded this returns null, and the callers then use that
        /// null directly.
        /// </summary>
        static Panel Open(RhinoDoc doc) => Host.PlugIn == null ? null : (Panel)Panels.OpenPanel(typeof(RprMaterialLibraryPanel).GUID, doc.RuntimeSerialNumber);

        /// <summary>
        /// category indexes the top-level nodes of the panel's only tree. A negative material,
        /// which is the default, returns the category node itself. For example, Item(panel, 1, 0)
        /// is the first child of the second category, which is "Frosted Glass".
        /// </summary>
        static TreeGridItem Item(Panel panel, int category, int material = -1)
        {
            var item = (TreeGridItem)((TreeGridItemCollection)panel.Children.OfType<TreeGridView>().Single().DataStore)[category];
            return material < 0 ? item : (TreeGridItem)item.Children[material];
        }

        /// <summary>
        /// Setting SelectedItem alone is followed by an explicit OnSelectedItemChanged call, so the
        /// panel's selection handler runs without an event loop.
        /// </summary>
        static void Select(Panel panel, TreeGridItem item)
        {
            var tree = panel.Children.OfType<TreeGridView>().Single();
            tree.SelectedItem = item;
            ((TreeGridView.ICallback)((ICallbackSource)tree).Callback).OnSelectedItemChanged(tree, EventArgs.Empty);
        }

        /// <summary>
        /// The panel is expected to hold exactly one Button. Single throws otherwise, and the click
        /// is raised through its callback.
        /// </summary>
        static void Import(Panel panel)
        {
            var button = panel.Children.OfType<Button>().Single();
            ((Button.ICallback)((ICallbackSource)button).Callback).OnClick(button, EventArgs.Empty);
        }

        /// <summary>
        /// Each call uses a fresh document, so Single holds only if the import added exactly one
        /// render material.
        /// </summary>
        static RprLibraryMaterial Imported(int category, int material)
        {
            var doc = RhinoDoc.CreateHeadless(null);
            var panel = Open(doc);
            Select(panel, Item(panel, category, material));
            Import(panel);
            return (RprLibraryMaterial)doc.RenderMaterials.Single();
        }

        [Fact]
        public void ThePanelListsSelectsAndImportsLibraryMaterials()
        {
            var doc = RhinoDoc.CreateHeadless(null);
            var panel = Open(doc);
            Assert.Equal("Metals", Item(panel, 0).Values[0]);
            // Materials are listed in library order under their category, which is second here.
            Assert.Equal(new object[] { "Frosted Glass", "Checker Plastic" }, Item(panel, 1).Children.Cast<TreeGridItem>().Select(i => i.Values[0]));

            // Selecting a material node fills the panel's only Label with its name and loads a
            // preview image.
            Select(panel, Item(panel, 0, 0));
            Assert.Equal("Brushed Gold", panel.Children.OfType<Label>().Single().Text);
            Assert.NotNull(panel.Children.OfType<ImageView>().Single().Image);
            Import(panel);
            var material = Assert.IsType<RprLibraryMaterial>(Assert.Single(doc.RenderMaterials));
            Assert.Equal("Brushed Gold", material.Name);
            // The file lives in a folder named after the material with spaces as underscores. For
            // example, "Brushed Gold" maps to Brushed_Gold/Brushed_Gold.xml under the library
            // path.
            Assert.Equal(Path.Combine(Host.PlugIn.MaterialLibrary.LibraryPath, "Brushed_Gold", "Brushed_Gold.xml"), material.FileName);
            Assert.True(material.Converted);
            // Converted is set and the XML values are already typed fields: a Color4f, a float and
            // an int.
            Assert.True(material.Fields.TryGetValue("reflection.color", out Color4f color));
            Assert.Equal("1,0.766,0.336,1", color.ToString());
            Assert.True(material.Fields.TryGetValue("reflection.roughness", out float roughness));
            Assert.Equal(0.25f, roughness);
            Assert.True(material.Fields.TryGetValue("reflection.mode", out int mode));
            Assert.Equal(1, mode);

            // Selecting a category node clears the label and the preview. Importing then adds
            // nothing, so the document still holds one material.
            Select(panel, Item(panel, 1));
            Assert.Equal("", panel.Children.OfType<Label>().Single().Text);
            Assert.Null(panel.Children.OfType<ImageView>().Single().Image);
            Import(panel);
            Assert.Single(doc.RenderMaterials);
        }

        [Fact]
        public void ALibraryMaterialSimulatesFromItsXmlUntilMadeCustom()
        {
            // Category 1, material 0 is Frosted Glass.
            var material = Imported(1, 0);
            var pbr = material.SimulatedMaterial(RenderTexture.TextureGeneration.Allow).PhysicallyBased;
            Assert.Equal("0.9,0.95,1,1", pbr.BaseColor.ToString());
            Assert.Equal(0.6, pbr.Roughness, 5);
            Assert.Equal(0.0, pbr.Metallic);
            // Alpha and Opacity are checked separately because they differ here: 0.7 and 0.2.
            Assert.Equal(0.7, pbr.Alpha, 5);
            Assert.Equal(0.2, pbr.Opacity, 5);

            // The first section is the library section. Each following AutomaticSection matches
            // one parameter group, in the order of Groups.
            var sections = material.CallAddUserInterfaceSections();
            var section = Assert.IsType<RprLibraryMaterialSection>(sections[0]);
            Assert.Equal(RprLibraryMaterialParams.Groups.Select(g => g.Name), sections.Skip(1).Cast<AutomaticSection>().Select(s => s.Caption.English));
            // A field's SectionId is the index of its group in Groups, so sheen fields land in the
            // Sheen section.
            Assert.Equal(Array.FindIndex(RprLibraryMaterialParams.Groups, g => g.Name == "Sheen"), material.Fields.GetField("sheen.tint").SectionId);
            Assert.Equal(material.FileName, section.Children.OfType<Label>().Single().Text);
            var makeCustom = section.Children.OfType<CheckBox>().Single();
            // Setting Checked does not run the handler by itself, so the callback is raised to
            // make the material custom.
            makeCustom.Checked = true;
            ((CheckBox.ICallback)((ICallbackSource)makeCustom).Callback).OnCheckedChanged(makeCustom, EventArgs.Empty);
            Assert.True(material.IsCustom);

            // Once custom, the simulation reads the edited fields instead of the XML. Roughness
            // follows to 0.1 while alpha stays 0.7.
            material.Fields.Set("reflection.roughness", 0.1f);
            material.Fields.Set("emission.color", new Color4f(1, 0.5f, 0, 1));
            material.Fields.Set("emission.weight", 2f);
            pbr = material.SimulatedMaterial(RenderTexture.TextureGeneration.Allow).PhysicallyBased;
            Assert.Equal(0.1, pbr.Roughness, 5);
            Assert.Equal(0.7, pbr.Alpha, 5);
            // Emission is the colour scaled by the weight, (1, 0.5, 0) × 2 = (2, 1, 0), with alpha
            // left at 1.
            Assert.Equal("2,1,0,1", pbr.Emission.ToString());
        }

        [Fact]
        public void ATexturedLibraryMaterialRendersItsImage()
        {
            // Category 1, material 1 is the textured Checker Plastic.
            var material = Imported(1, 1);
            var pbr = material.SimulatedMaterial(RenderTexture.TextureGeneration.Allow).PhysicallyBased;
            Assert.EndsWith("checker.bmp", pbr.GetTexture(TextureType.Color).FileName);
            // With texture generation disallowed, no colour texture is attached.
            Assert.Null(material.SimulatedMaterial(RenderTexture.TextureGeneration.Disallow).PhysicallyBased.GetTexture(TextureType.Color));
            material.IsCustom = true;
            Assert.EndsWith("checker.bmp", material.SimulatedMaterial(RenderTexture.TextureGeneration.Allow).PhysicallyBased.GetTexture(TextureType.Color).FileName);

            // The material is assigned to a new unit plane in a running render. The created image
            // whose width is 4 must be referenced by some material node's DATA.
            var doc = Host.Document();
            doc.Objects.AddMesh(Mesh.CreateFromPlane(Plane.WorldXY, new Interval(0, 1), new Interval(0, 1), 1, 1), material);
            using (var view = new View(doc, 100000000))
            {
                var image = Host.List(Rpr.ContextInfo.LIST_CREATED_IMAGES).Single(i => Host.Value<int>(i, "Width") == 4);
                Assert.Contains(Host.List(Rpr.ContextInfo.LIST_CREATED_MATERIALNODES), n => Host.Value<IntPtr>(n, "DATA") == image);
            }
        }

        [Fact]
        public void TheModeParametersAreComboBoxesAndTheRendererIsCompatible()
        {
            // A default-constructed material is enough to query slot parameters. Only the mode
            // parameters carry a combo-box hint, and reflection.color has none.
            var material = new RprLibraryMaterial();
            Assert.Equal((int)PropertyUI.ComboBox, material.GetChildSlotParameter("coating.mode", "ui-hint"));
            Assert.Equal("PBR;Metalness", material.GetChildSlotParameter("reflection.mode", "combo-box-contents"));
            Assert.Equal("Single Sided;Double Sided", material.GetChildSlotParameter("emission.mode", "combo-box-contents"));
            Assert.Null(material.GetChildSlotParameter("reflection.color", "ui-hint"));
            Assert.True(material.IsCompatible(Host.PlugIn.Id));
            // Compatibility holds only for the plug-in's own id, not for an arbitrary GUID.
            Assert.False(material.IsCompatible(Guid.NewGuid()));
        }

        [Fact]
        public void LibraryValuesAndFilesAreReadCarefully()
        {
            // Missing components are filled in. "0.5, 0.25" gives blue 0 and alpha 1. A
            // non-numeric string returns false instead of throwing.
            Assert.True(RprLibraryMaterialHolder.ColorFromRprValueString("0.5, 0.25", out var color));
            Assert.Equal("0.5,0.25,0,1", color.ToString());
            Assert.False(RprLibraryMaterialHolder.ColorFromRprValueString("red", out _));
            // A path that does not exist yields false instead of an exception.
            Assert.False(RprLibraryMaterial.IsUberClosureNode(Path.Combine(Host.PlugIn.MaterialLibrary.LibraryPath, "missing.xml")));
            var holder = new RprLibraryMaterialHolder(Path.Combine(Host.PlugIn.MaterialLibrary.LibraryPath, "Checker_Plastic", "Checker_Plastic.xml"));
            Assert.True(holder.IsUber);
            // The material's own name is not a texture node. The node with the "_Image" suffix is,
            // and its resolved path exists on disk.
            Assert.False(holder.GetTexturePath("Checker_Plastic", out _));
            Assert.True(holder.GetTexturePath("Checker_Plastic_Image", out var path));
            Assert.True(File.Exists(path));
        }
    }
}
