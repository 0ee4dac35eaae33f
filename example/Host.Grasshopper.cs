// The example host's part of opening Grasshopper, as a user does in Rhino: the Grasshopper
// assembly gets loaded and the editor shows an empty canvas (McpServer makes the document).
using System.Runtime.CompilerServices;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace DevilFruit.Example;

public static partial class Host
{
    // Not inlined, so the Grasshopper assembly loads only when this line is typed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void OpenGrasshopper()
    {
        Grasshopper.Instances.ActiveCanvas ??= new GH_Canvas();
        Grasshopper.Instances.DocumentEditor ??= new GH_DocumentEditor();
    }
}
