// Plain stand-in for Grasshopper (part of the Rhino host), for this project: only the members the
// plug-in calls, plus the setters the example host uses to open the editor.
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Instances
    {
        /// <summary>Null until the editor is opened.</summary>
        public static GH_Canvas ActiveCanvas { get; set; }

        /// <summary>Null until the editor is opened.</summary>
        public static GH_DocumentEditor DocumentEditor { get; set; }

        public static GH_DocumentServer DocumentServer { get; } = new GH_DocumentServer();

        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();
    }
}
