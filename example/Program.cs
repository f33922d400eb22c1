// The start: plays the host's part. It loads the plug-in as the host does, builds a small
// document, runs the plug-in's command, renders a view in the registered display mode, and
// imports a material through the registered panel.
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using Eto;
using Eto.Forms;
using RadeonProRender;
using Rhino;
using Rhino.Commands;
using Command = Rhino.Commands.Command;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.Render;
using Rhino.UI;

// Drives the plug-in through the host's own entry points and prints what each stage produces.
// OnLoad has to run before the registered display modes, content types and panels are read,
// because it is what registers them. The headless document, with its two meshes, three lights and
// ground plane, is built before the commands run and before the display mode's world is created
// from it. The renderer is then started, polled until it reports completion, and shut down. Last,
// the panel's selection and button are driven through their control callbacks, and the materials
// that end up in the document are listed.
var assembly = Assembly.Load("ProRender");
// Single throws unless the assembly holds exactly one PlugIn type. Creating it sets
// ProRenderPlugIn.Instance if no instance exists yet, and later settings lookups rely on that.
var plugIn = (PlugIn)Activator.CreateInstance(assembly.GetTypes().Single(t => typeof(PlugIn).IsAssignableFrom(t)));
string error = "";
Console.WriteLine($"OnLoad: {plugIn.CallOnLoad(ref error)}");
Console.WriteLine($"Display modes: {string.Join(", ", RealtimeDisplayMode.RegisteredDisplayModes.Select(m => m.Name))}");
// Each registered content type is instantiated only to read its TypeName.
Console.WriteLine($"Content types: {string.Join(", ", RenderContent.RegisteredPlugInTypes.Select(t => ((RenderContent)Activator.CreateInstance(t)).TypeName))}");
Console.WriteLine($"Panels: {string.Join(", ", Panels.RegisteredPanels.Values)}");
// Commands are found by reflection and constructed directly, then run one by one further down.
var commands = assembly.GetTypes().Where(t => typeof(Command).IsAssignableFrom(t)).Select(t => (Command)Activator.CreateInstance(t)).ToList();
Console.WriteLine($"Commands: {string.Join(", ", commands.Select(c => c.EnglishName))}");

var doc = RhinoDoc.CreateHeadless(null);
var red = RenderMaterial.CreateBasicMaterial(new Material { Name = "Red", DiffuseColor = Color.Red }, doc);
var blue = RenderMaterial.CreateBasicMaterial(new Material { Name = "Blue", DiffuseColor = Color.Blue }, doc);
// A 4 by 4 plane split into 2 by 2 faces takes the red material, and a cylinder of radius 1 and
// height 3 takes the blue one.
doc.Objects.AddMesh(Mesh.CreateFromPlane(Plane.WorldXY, new Interval(-2, 2), new Interval(-2, 2), 2, 2), red);
doc.Objects.AddMesh(Mesh.CreateFromCylinder(new Cylinder(new Circle(Plane.WorldXY, 1), 3), 2, 12), blue);
// Three lights of different styles: a point, a spot and a rectangular light.
doc.Lights.Add(new Rhino.Geometry.Light { LightStyle = LightStyle.WorldPoint, Location = new Point3d(0, 0, 5) });
doc.Lights.Add(new Rhino.Geometry.Light { LightStyle = LightStyle.WorldSpot, Location = new Point3d(3, 3, 5), Direction = new Vector3d(-1, -1, -2) });
doc.Lights.Add(new Rhino.Geometry.Light { LightStyle = LightStyle.WorldRectangular, Location = new Point3d(-2, -2, 4), Width = new Vector3d(1, 0, 0), Length = new Vector3d(0, 1, 0) });
var settings = doc.RenderSettings;
settings.GroundPlane.Enabled = true;
settings.GroundPlane.Material = red;
settings.BackgroundStyle = BackgroundStyle.SolidColor;
settings.BackgroundColorTop = Color.FromArgb(64, 128, 192);
doc.RenderSettings = settings;

// Each command runs in scripted mode against the populated document, and its result code is
// printed.
foreach (var command in commands)
    Console.WriteLine($"{command.EnglishName} command: {command.CallRunCommand(doc, RunMode.Scripted)}");

// Single throws unless exactly one registered mode is named "ProRender".
var modeInfo = RealtimeDisplayMode.RegisteredDisplayModes.Single(m => m.Name == "ProRender");
var mode = (RealtimeDisplayMode)Activator.CreateInstance(modeInfo.RealtimeDisplayModeType);
var view = new ViewInfo(new ViewportInfo());
// The pass count of 200 goes to the mode with the world; the loop below waits until the mode
// itself reports completion.
mode.CreateWorld(doc, view, new DisplayPipelineAttributes { RealtimeRenderPasses = 200 });
// The 32 by 24 window matches the size passed to StartRenderer.
var window = RenderWindow.Create(new Size(32, 24));
Console.WriteLine($"StartRenderer: {mode.StartRenderer(32, 24, doc, view, view.Viewport, false, window)}");
Console.WriteLine($"HUD at start: {mode.HudProductName()} \"{mode.HudCustomStatusText()}\"");
// Single throws unless exactly one renderer context exists at this point.
var context = Rpr.Contexts().Single();
foreach (var list in new[] { Rpr.ContextInfo.LIST_CREATED_SHAPES, Rpr.ContextInfo.LIST_CREATED_LIGHTS })
{
    // A zero size and a null buffer ask only for the list's byte size. Each entry is one handle,
    // so dividing by IntPtr.Size gives the count: 24 bytes in a 64-bit process means 3 objects.
    Rpr.ContextGetInfo(context, list, 0, IntPtr.Zero, out long size);
    Console.WriteLine($"{list}: {size / IntPtr.Size}");
}
// Polls every 10 ms with no timeout.
while (!mode.IsCompleted())
    Thread.Sleep(10);
// The values are interleaved RGBA, so indices 0 to 2 are the first pixel's red, green and blue.
var pixels = window.ChannelValues(RenderWindow.StandardChannels.RGBA);
Console.WriteLine($"HUD at end: passes {mode.HudLastRenderedPass()}, \"{mode.HudCustomStatusText()}\", started {mode.HudStartTime():HH:mm:ss}, capture progress {mode.CaptureProgress()}, window \"{window.ProgressText}\", first pixel {pixels[0]:0.###},{pixels[1]:0.###},{pixels[2]:0.###}");
mode.ShutdownRenderer();
Console.WriteLine($"After shutdown: {Rpr.Contexts().Length} contexts");

var panelId = Panels.RegisteredPanels.Keys.Single();
var panel = (Panel)Panels.OpenPanel(panelId, doc.RuntimeSerialNumber);
var tree = panel.Children.OfType<TreeGridView>().Single();
var categories = (TreeGridItemCollection)tree.DataStore;
foreach (TreeGridItem category in categories)
    Console.WriteLine($"Category {category.Values[0]}: {string.Join(", ", category.Children.Cast<TreeGridItem>().Select(i => i.Values[0]))}");
// Picks the last material of the last category. The callback call on the next line raises the
// selection change the way the platform handler would.
tree.SelectedItem = categories.Cast<TreeGridItem>().Last().Children.Cast<TreeGridItem>().Last();
((TreeGridView.ICallback)((ICallbackSource)tree).Callback).OnSelectedItemChanged(tree, EventArgs.Empty);
Console.WriteLine($"Selected: \"{panel.Children.OfType<Label>().Single().Text}\", preview shown: {panel.Children.OfType<ImageView>().Single().Image != null}");
var button = panel.Children.OfType<Eto.Forms.Button>().Single();
((Eto.Forms.Button.ICallback)((ICallbackSource)button).Callback).OnClick(button, EventArgs.Empty);
// Red and Blue are listed alongside any imported material; a missing parameter prints as "-".
foreach (var material in doc.RenderMaterials)
    Console.WriteLine($"Document material: {material.Name} ({material.TypeName}) file {material.GetParameter("filename") ?? "-"}, reflection.color {material.GetParameter("reflection.color") ?? "-"}, children {(material.FindChild("reflection.color") == null ? "none" : "reflection.color")}");
