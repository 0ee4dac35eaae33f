/*
 * Rhino command that asks for a WebSocket port between 1 and 65535, offering the stored port as
 * the default. A new value is saved to the plugin settings and the McpServer is stopped and
 * started again. An unchanged value is only reported.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace DevilFruit
{
    public class DFSetCopilotPortCommand : Command
    {
        public DFSetCopilotPortCommand() => Instance = this;

        public static DFSetCopilotPortCommand Instance { get; private set; }

        public override string EnglishName => "DFSetCopilotPort";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            int currentPort = DevilFruitPlugin.Instance.PluginSettings.CopilotPort;

            GetInteger gi = new GetInteger();
            gi.SetCommandPrompt("Enter new Grasshopper Copilot WebSocket Port");
            gi.SetDefaultInteger(currentPort);
            // The false argument makes the limits inclusive, so 1 and 65535 are both accepted;
            // anything outside is rejected at the prompt.
            gi.SetLowerLimit(1, false);
            gi.SetUpperLimit(65535, false);
            gi.Get();

            // Cancel or any other non-success result is passed straight back, and the stored port
            // stays as it was.
            if (gi.CommandResult() != Result.Success)
                return gi.CommandResult();

            int newPort = gi.Number();
            if (newPort != currentPort)
            {
                DevilFruitPlugin.Instance.PluginSettings.CopilotPort = newPort;
                RhinoApp.WriteLine($"[DevilFruit] Port updated to {newPort}. Restarting server...");
                
                // The new port is stored before the server is stopped and started.
                McpServer.Stop();
                McpServer.Start();
            }
            else
            {
                RhinoApp.WriteLine($"[DevilFruit] Port remained {currentPort}.");
            }

            return Result.Success;
        }
    }
}
