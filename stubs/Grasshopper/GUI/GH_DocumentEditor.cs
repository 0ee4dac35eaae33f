// Plain stand-in for Grasshopper (part of the Rhino host), for this project: only the members the
// plug-in calls.
using Grasshopper.Kernel;

namespace Grasshopper.GUI
{
    public class GH_DocumentEditor
    {
        /// <summary>Makes a new document, registers it and shows it on the active canvas.</summary>
        public void ScriptAccess_NewDocument()
        {
            var doc = new GH_Document();
            Instances.DocumentServer.AddDocument(doc);
            if (Instances.ActiveCanvas != null) Instances.ActiveCanvas.Document = doc;
        }
    }
}
