// Plain stand-in for Grasshopper (part of the Rhino host), for this project: only the members the
// plug-in calls.
using Grasshopper.GUI.Base;

namespace Grasshopper.Kernel.Special
{
    /// <summary>A number slider is a floating parameter that holds its own slider.</summary>
    public class GH_NumberSlider : GH_Param
    {
        public GH_NumberSlider()
            : base("Number Slider", "Slider", "Numeric slider for single values", "Params", "Input")
        {
        }

        public GH_SliderBase Slider { get; } = new GH_SliderBase();
    }
}
