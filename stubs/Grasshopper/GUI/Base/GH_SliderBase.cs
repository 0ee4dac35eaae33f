// Plain stand-in for Grasshopper (part of the Rhino host), for this project: only the members the
// plug-in calls.
namespace Grasshopper.GUI.Base
{
    public enum GH_SliderAccuracy
    {
        Float,
        Integer,
        EvenIntegers,
        OddIntegers
    }

    /// <summary>The slider's range, value and accuracy, stored as set.</summary>
    public class GH_SliderBase
    {
        public decimal Minimum { get; set; } = 0m;
        public decimal Maximum { get; set; } = 1m;
        public decimal Value { get; set; } = 0.25m;
        public GH_SliderAccuracy Type { get; set; } = GH_SliderAccuracy.Float;
    }
}
