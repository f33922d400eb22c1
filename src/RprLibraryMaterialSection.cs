using System.Linq;
using Eto.Forms;
using Rhino.UI;
using Rhino.UI.Controls;

namespace ProRender
{
    /// <summary>
    /// The first section of the library material's editor: the library file it comes from, and the
    /// switch that makes it custom so its fields are used instead of the xml.
    /// </summary>
    class RprLibraryMaterialSection : EtoCollapsibleSection
    {
        Label fileName;
        CheckBox makeCustom;

        public RprLibraryMaterialSection()
        {
            fileName = new Label();
            makeCustom = new CheckBox { Text = "Make custom" };

            var table = new TableLayout();
            table.Padding = 2;
            table.Spacing = new Eto.Drawing.Size(2, 2);
            table.Rows.Add(new TableRow(fileName));
            table.Rows.Add(new TableRow(makeCustom));
            Content = table;

            makeCustom.CheckedChanged += MakeCustom_CheckedChanged;
        }

        public override LocalizeStringPair Caption
        {
            get { return new LocalizeStringPair("ProRender Library Material", "ProRender Library Material"); }
        }

        public override int SectionHeight
        {
            get { return 60; }
        }

        RprLibraryMaterial Material
        {
            get { return SelectedContent.OfType<RprLibraryMaterial>().FirstOrDefault(); }
        }

        protected override void OnDisplayData()
        {
            fileName.Text = Material?.FileName ?? "";
            makeCustom.Checked = Material?.IsCustom ?? false;
        }

        private void MakeCustom_CheckedChanged(object sender, System.EventArgs e)
        {
            if (Material != null)
                Material.IsCustom = makeCustom.Checked == true;
        }
    }
}
