// Plain stand-in for Grasshopper (part of the Rhino host), for this project: only the members the
// plug-in calls.
using System.Collections.Generic;

namespace Grasshopper.Kernel
{
    public enum GH_ParameterSide
    {
        Input,
        Output
    }

    public interface IGH_Component : IGH_DocumentObject
    {
        GH_ComponentParamServer Params { get; }
    }

    /// <summary>A component whose params the user can add.</summary>
    public interface IGH_VariableParameterComponent
    {
        IGH_Param CreateParameter(GH_ParameterSide side, int index);
    }

    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();

        public bool RegisterInputParam(IGH_Param param)
        {
            Input.Add(param);
            return true;
        }

        public bool RegisterOutputParam(IGH_Param param)
        {
            Output.Add(param);
            return true;
        }

        /// <summary>Would redraw and expire the component; nothing to do here.</summary>
        public void OnParametersChanged()
        {
        }
    }

    public abstract class GH_Component : GH_DocumentObject, IGH_Component
    {
        protected GH_Component(string name, string nickName, string description, string category, string subCategory)
            : base(name, nickName, description, category, subCategory)
        {
        }

        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();
    }
}
