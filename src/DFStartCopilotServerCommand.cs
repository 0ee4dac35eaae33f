/*
 * Rhino command that restarts McpServer on demand by stopping any running instance and then
 * starting it. It returns success whether or not the start works.
 */
using Rhino;
using Rhino.Commands;

namespace DevilFruit
{
    public class DFStartCopilotServerCommand : Command
    {
        public DFStartCopilotServerCommand() => Instance = this;

        public static DFStartCopilotServerCommand Instance { get; private set; }

        public override string EnglishName => "DFStartCopilotServer";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("[DevilFruit] Attempting to manually start the Grasshopper Copilot WebSocket Server...");
            // Calling Stop before Start keeps a second server from being started next to one
            // already running.
            McpServer.Stop(); // guard against multiple instances
            McpServer.Start();
            return Result.Success;
        }
    }
}
