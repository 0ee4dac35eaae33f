// Plain stand-in for Grasshopper (part of the Rhino host), for this project: only the members the
// plug-in calls.
using Grasshopper.Kernel;

namespace Grasshopper.GUI.Canvas
{
    public class GH_Canvas
    {
        /// <summary>The document shown; null for an empty canvas.</summary>
        public GH_Document Document { get; set; }
    }
}
