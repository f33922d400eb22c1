/*
 * Shows a dockable panel that lists the plug-in's material library as a tree of categories and
 * materials. Selecting a material shows its name and a JPG preview. The import button creates an
 * RprLibraryMaterial, fills it from the XML file through RprLibraryMaterialHolder, and adds it to
 * the document. Both paths are built as LibraryPath/fileName/fileName plus an extension. The
 * target document is the one captured in PanelShown.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Render;
using Rhino.UI;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ProRender
{
    [Guid("74E9B7FD-F1C6-42DE-A80F-AE1F492F56FE")]
    public class RprMaterialLibraryPanel : Panel, IPanel
    {
        TreeGridView materialsView;
        ImageView materialPreview;
        Label materialName;
        Button importMaterial;

        /// <summary>
        /// Set only in PanelShown; importing uses it, so it must be set first.
        /// </summary>
        RhinoDoc document;

        public RprMaterialLibraryPanel()
        {
            // create controls
            materialsView = new TreeGridView();
            materialPreview = new ImageView();
            materialName = new Label();
            importMaterial = new Button();

            // set up materials view
            var items = new TreeGridItemCollection();
            foreach (var category in ProRenderPlugIn.Instance.MaterialLibrary.Library.categories)
            {
                var categoryItem = new TreeGridItem(category.name);
                foreach (var material in category.materials)
                {
                    // Material rows carry two values (name, fileName) and category rows carry one;
                    // the Values.Length checks in the handlers use this to tell them apart.
                    var materialItem = new TreeGridItem(material.name, material.fileName);
                    categoryItem.Children.Add(materialItem);
                }
                items.Add(categoryItem);
            }
            materialsView.AllowMultipleSelection = false;
            // TextBoxCell(0) shows Values[0], the display name, for both kinds of row.
            materialsView.Columns.Add(new GridColumn { HeaderText = "Name", DataCell = new TextBoxCell(0), Editable = false, Expand = true });
            materialsView.DataStore = items;

            // set up other controls
            materialPreview.Size = new Size(256, 256);
            importMaterial.Text = "Import material";
            materialName.TextAlignment = TextAlignment.Center;
            
            // lay out controls
            var table = new TableLayout();
            table.Padding = 2;
            table.Spacing = new Size(2, 2);
            table.Rows.Add(new TableRow(materialPreview));
            table.Rows.Add(new TableRow(materialName));
            table.Rows.Add(new TableRow(importMaterial));
            table.Rows.Add(new TableRow(materialsView)); // last
            Content = table;

            // hook up events
            materialsView.SelectedItemChanged += MaterialsView_SelectedItemChanged;
            importMaterial.Click += ImportMaterial_Click;
        }

        private void ImportMaterial_Click(object sender, EventArgs e)
        {
            // Only material rows are imported; fileName "Y" resolves to LibraryPath/Y/Y.xml.
            if (materialsView.SelectedItem is TreeGridItem item && item.Values.Length == 2)
            {
                string name = item.Values[0] as string;
                string fileName = item.Values[1] as string;
                string fullPath = Path.Combine(ProRenderPlugIn.Instance.MaterialLibrary.LibraryPath, fileName);
                string xmlFileName = fileName + ".xml";
                string fullXmlName = Path.Combine(fullPath, xmlFileName);

                var material = new RprLibraryMaterial();
                if (material != null)
                {
                    material.Name = name;
                    // FileName is set before building so the stored path matches the file the
                    // holder reads.
                    material.FileName = fullXmlName;

                    var holder = new RprLibraryMaterialHolder(fullXmlName);
                    holder.BuildRenderMaterial(material, document);

                    // Adds the material after it has been filled, so it enters the document with
                    // library values.
                    document.RenderMaterials.Add(material);
                }
            }
        }

        private void MaterialsView_SelectedItemChanged(object sender, EventArgs e)
        {
            // The old image is disposed only after the control has been given its replacement or
            // null.
            var previousPreview = materialPreview.Image;
            if (materialsView.SelectedItem is TreeGridItem item && item.Values.Length >= 2)
            {
                materialName.Text = item.Values[0] as string;
                string fileName = item.Values[1] as string;
                string fullPath = Path.Combine(ProRenderPlugIn.Instance.MaterialLibrary.LibraryPath, fileName);
                string jpgName = fileName + ".jpg";
                Bitmap bm = new Bitmap(Path.Combine(fullPath, jpgName));
                materialPreview.Image = bm;
            }
            else
            {
                materialPreview.Image = null;
                materialName.Text = "";
            }
            previousPreview?.Dispose();
            return;
        }

        // IPanel methods

        public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
        {
            // do nothing.
        }

        public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
        {
            // do nothing.
        }

        public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
        {
            // Tracks the document of the most recent showing, which ImportMaterial_Click adds
            // materials to.
            document = RhinoDoc.FromRuntimeSerialNumber(documentSerialNumber);
        }
    }
}
