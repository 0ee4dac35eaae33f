// Plain stand-in for Grasshopper (part of the Rhino host), for this project: only the members the
// plug-in calls.
using System.Collections.Generic;

namespace Grasshopper.Kernel
{
    public interface IGH_Param : IGH_DocumentObject
    {
        /// <summary>The params wired into this one.</summary>
        IList<IGH_Param> Sources { get; }
        void AddSource(IGH_Param source);
    }

    /// <summary>A param, either on a component or floating on the canvas.</summary>
    public class GH_Param : GH_DocumentObject, IGH_Param
    {
        public GH_Param(string name, string nickName, string description, string category = "Params", string subCategory = "Primitive")
            : base(name, nickName, description, category, subCategory)
        {
        }

        public IList<IGH_Param> Sources { get; } = new List<IGH_Param>();

        public void AddSource(IGH_Param source)
        {
            if (!Sources.Contains(source)) Sources.Add(source);
        }
    }
}
