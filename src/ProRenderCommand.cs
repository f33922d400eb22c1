/*
 * Defines a Rhino command named "ProRender" that keeps its latest instance in a static property
 * and reports success without doing anything else.
 */
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Command = Rhino.Commands.Command;
using Rhino.Geometry;
using Rhino.UI;

namespace ProRender
{
    public class ProRenderCommand : Command
    {
        public ProRenderCommand()
        {
            // Instance stays null until this constructor runs, and any later construction replaces
            // it.
            Instance = this;
        }

        public static ProRenderCommand Instance { get; private set; }

        public override string EnglishName => "ProRender";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return Result.Success;
        }
    }
}
