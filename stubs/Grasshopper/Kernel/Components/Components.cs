// Plain stand-in for Grasshopper (part of the Rhino host), for this project: the components the
// stand-in's ComponentServer registers. They are never solved.
namespace Grasshopper.Kernel.Components
{
    public class AdditionComponent : GH_Component
    {
        public AdditionComponent()
            : base("Addition", "A+B", "Mathematical addition", "Maths", "Operators")
        {
            Params.RegisterInputParam(new GH_Param("A", "A", "First item for addition"));
            Params.RegisterInputParam(new GH_Param("B", "B", "Second item for addition"));
            Params.RegisterOutputParam(new GH_Param("Result", "R", "Result of addition"));
        }
    }

    public class MultiplicationComponent : GH_Component
    {
        public MultiplicationComponent()
            : base("Multiplication", "A*B", "Mathematical multiplication", "Maths", "Operators")
        {
            Params.RegisterInputParam(new GH_Param("A", "A", "First item for multiplication"));
            Params.RegisterInputParam(new GH_Param("B", "B", "Second item for multiplication"));
            Params.RegisterOutputParam(new GH_Param("Result", "R", "Result of multiplication"));
        }
    }

    /// <summary>
    /// A script component as McpServer reaches it by reflection: a Code property and a
    /// SourceCodeChanged(GH_Document) method. Inputs x, y and outputs out, a to begin with.
    /// </summary>
    public class CSharpScriptComponent : GH_Component, IGH_VariableParameterComponent
    {
        public CSharpScriptComponent()
            : base("C# Script", "C#", "A C# scripting component", "Maths", "Script")
        {
            Params.RegisterInputParam(new GH_Param("x", "x", "Script variable x"));
            Params.RegisterInputParam(new GH_Param("y", "y", "Script variable y"));
            Params.RegisterOutputParam(new GH_Param("out", "out", "Print, Reflect and Error streams"));
            Params.RegisterOutputParam(new GH_Param("a", "a", "Output parameter a"));
        }

        public string Code { get; set; } = "";

        /// <summary>Would compile the code; nothing to do here.</summary>
        public void SourceCodeChanged(GH_Document document)
        {
        }

        public IGH_Param CreateParameter(GH_ParameterSide side, int index)
        {
            string name = (side == GH_ParameterSide.Input ? "x" : "a") + index;
            return new GH_Param(name, name, "Script variable " + name);
        }
    }
}
