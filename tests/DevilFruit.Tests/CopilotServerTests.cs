/*
 * Each test drives the plug-in's WebSocket server with JSON requests carrying an id, a method and
 * params, and checks the answer's result or its error.message. Most tests start the server in this
 * process through HostSession.Run on a port chosen by FreePort. One test starts the example host
 * as a child process and types commands into its standard input. The constructor swaps the console
 * for a discarded StringWriter and Dispose restores it after stopping the server, so each test
 * leaves no server or redirected console behind. _nextId counts the requests of one test, so every
 * request gets its own id.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper.GUI.Base;
using Grasshopper.Kernel.Components;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DevilFruit.Tests;

// The Copilot server started by the plug-in's commands through the example host, driven by a real
// WebSocket client. The server is static, so each test stops it at the end.
public class CopilotServerTests : IDisposable
{
    /// <summary>
    /// Kept so Dispose can restore the real console; until then, whatever the host stubs print with
    /// Console.WriteLine, prompts included, goes to the discarded writer.
    /// </summary>
    private readonly TextWriter _savedOut = Console.Out;
    /// <summary>
    /// Incremented before each request, so the first id is 1 and later ones 2, 3, and so on; Call
    /// asserts that the answer echoes the id it sent.
    /// </summary>
    private int _nextId;

    public CopilotServerTests() => Console.SetOut(new StringWriter());

    public void Dispose()
    {
        McpServer.Stop();
        Console.SetOut(_savedOut);
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system pick an unused loopback port; stopping the listener
        // releases that port for the server to take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // Opens Grasshopper, sets a free port and starts the server there; returns a client on it.
    private static async Task<ClientWebSocket> StartServer()
    {
        int port = FreePort();
        // The arguments are the host's input lines in order: Grasshopper is opened first, the port
        // number answers DFSetCopilotPort's prompt, and the server is then started on that port.
        HostSession.Run("Grasshopper", "DFSetCopilotPort", $"{port}", "DFStartCopilotServer");
        return await Connect(port);
    }

    private static async Task<ClientWebSocket> Connect(int port)
    {
        var ws = new ClientWebSocket();
        // The token cancels the connect after 10000 ms, so a server that never listens fails the
        // test instead of hanging it.
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}"), new CancellationTokenSource(10000).Token);
        return ws;
    }

    private async Task<JObject> Call(ClientWebSocket ws, string method, object parameters = null)
    {
        int id = ++_nextId;
        // Without parameters, params is an empty object; a ping is sent as
        // {"id":1,"method":"ping","params":{}} when it is the test's first request.
        var request = new JObject { ["id"] = id, ["method"] = method, ["params"] = JObject.FromObject(parameters ?? new { }) };
        // One token covers the send and every receive, so the whole exchange must finish within 10
        // seconds.
        var timeout = new CancellationTokenSource(10000).Token;
        await ws.SendAsync(Encoding.UTF8.GetBytes(request.ToString()), WebSocketMessageType.Text, true, timeout);
        var message = new MemoryStream();
        var buffer = new byte[8192];
        WebSocketReceiveResult result;
        // An answer may come in several frames; each chunk of up to 8192 bytes is appended until
        // EndOfMessage, so a long answer is parsed whole.
        do
        {
            result = await ws.ReceiveAsync(buffer, timeout);
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        var answer = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
        Assert.Equal(id, (int)answer["id"]);
        return answer;
    }

    /// <summary>
    /// Gives null when the answer has no error object, since ?. stops at a missing "error" and a
    /// null token casts to a null string.
    /// </summary>
    private static string Error(JObject answer) => (string)answer["error"]?["message"];

    /// <summary>
    /// An error answer has no "result", so indexing it for "guid" throws here rather than returning
    /// a guid.
    /// </summary>
    private async Task<string> AddNode(ClientWebSocket ws, object parameters) =>
        (string)(await Call(ws, "gh_add_node", parameters))["result"]["guid"];

    /// <summary>
    /// Reads the whole canvas and picks the node with this guid; null when it is absent, which the
    /// delete test relies on, and an exception if two nodes share the guid.
    /// </summary>
    private async Task<JObject> Node(ClientWebSocket ws, string guid) =>
        (JObject)(await Call(ws, "gh_get_canvas"))["result"]["nodes"].SingleOrDefault(n => (string)n["guid"] == guid);

    /// <summary>
    /// Port names in the order the answer lists them.
    /// </summary>
    private static string[] Names(JToken ports) => ports.Select(p => (string)p["name"]).ToArray();

    // Before Grasshopper is open (so in a fresh host process: this one may have loaded it) ping
    // answers and gh_ methods answer the error; after the Grasshopper line they answer.
    [Fact]
    public async Task Ping_AnswersPong_AndGhMethodsNeedGrasshopperOpen()
    {
        int port = FreePort();
        // Uses the dotnet executable named by DOTNET_HOST_PATH, or dotnet from the PATH when that
        // variable is unset.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // The example host is loaded from the test output folder, so DevilFruit.Example.dll must
        // be copied next to the tests.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DevilFruit.Example.dll"));
        using var host = Process.Start(start);
        // The output is redirected and drained with an empty handler; reading it asynchronously
        // keeps the child from blocking once the pipe buffer fills.
        host.OutputDataReceived += (_, _) => { };
        host.BeginOutputReadLine();
        try
        {
            // Three lines: the command, the port answering its number prompt, and the start
            // command; Grasshopper is not opened yet.
            host.StandardInput.Write($"DFSetCopilotPort\n{port}\nDFStartCopilotServer\n");
            host.StandardInput.Flush();
            ClientWebSocket ws = null;
            // The child needs time to start listening, so the connect is retried up to 60 times,
            // 500 ms apart (about 30 seconds); a refused connect throws WebSocketException.
            for (int i = 0; ws == null && i < 60; i++)
            {
                try { ws = await Connect(port); }
                catch (WebSocketException) { await Task.Delay(500); }
            }
            Assert.NotNull(ws);

            Assert.Equal("pong", (string)(await Call(ws, "ping"))["result"]);
            Assert.StartsWith("Grasshopper is not running", Error(await Call(ws, "gh_get_canvas")));

            host.StandardInput.Write("Grasshopper\n");
            host.StandardInput.Flush();
            JObject answer = null;
            // The host handles the Grasshopper line on its own schedule, so gh_get_canvas is
            // polled up to 40 times, with 250 ms between tries after the first, until an answer
            // has no error.
            for (int i = 0; i < 40 && (answer == null || answer["error"] != null); i++)
            {
                if (answer != null) await Task.Delay(250);
                answer = await Call(ws, "gh_get_canvas");
            }
            // If every try still failed, answer has no result and this line throws, which fails
            // the test.
            Assert.Empty(answer["result"]["nodes"]);
        }
        finally
        {
            // Exit is sent and standard input closed, which the input stubs read as end of input;
            // the child is killed if it has not quit within 10 seconds.
            host.StandardInput.Write("Exit\n");
            host.StandardInput.Close();
            if (!host.WaitForExit(10000)) host.Kill();
        }
    }

    // A slider gets its range whichever way round it is given, its value and type; a component
    // and the script component (code, named inputs and outputs) are added; unknown types are not,
    // nor is anything asked by a web page's connection (it carries an Origin), which is closed.
    [Fact]
    public async Task AddNode_PlacesSlidersComponentsAndScripts()
    {
        using var ws = await StartServer();

        // The min and max are swapped on purpose; the loop below expects the node to report -2 to
        // 7.5 with value 3, and "integer" must give an Integer slider.
        string reversed = await AddNode(ws, new { type = "Number Slider", sliderMin = 7.5, sliderMax = -2, sliderValue = 3, sliderType = "integer" });
        // No sliderType is given, and this slider must come out as Float.
        string ordered = await AddNode(ws, new { type = "Number Slider", sliderMin = 1, sliderMax = 20, sliderValue = 5.5 });
        // The JSON numbers are compared as decimals, so 7.5 and 5.5 match exactly.
        foreach (var (guid, min, max, value) in new[] { (reversed, -2m, 7.5m, 3m), (ordered, 1m, 20m, 5.5m) })
        {
            var node = await Node(ws, guid);
            Assert.Equal((min, max, value), ((decimal)node["sliderMin"], (decimal)node["sliderMax"], (decimal)node["sliderValue"]));
        }
        // The slider accuracy and the script's code are checked on the live Grasshopper document,
        // not on the JSON answer.
        var doc = Grasshopper.Instances.ActiveCanvas.Document;
        // The keys use the guid string form, so they match the guids the server returned.
        var sliders = doc.Objects.OfType<GH_NumberSlider>().ToDictionary(s => s.InstanceGuid.ToString());
        Assert.Equal(GH_SliderAccuracy.Integer, sliders[reversed].Slider.Type);
        Assert.Equal(GH_SliderAccuracy.Float, sliders[ordered].Slider.Type);

        // x and y place the node on the canvas; only its name is checked.
        string addition = await AddNode(ws, new { type = "Addition", x = 50, y = 20 });
        Assert.Equal("Addition", (string)(await Node(ws, addition))["name"]);

        Assert.Contains("NoSuchThing not found", Error(await Call(ws, "gh_add_node", new { type = "NoSuchThing" })));

        string code = "a = x * 2;";
        // The three named inputs and two named outputs must come back in this order.
        string script = await AddNode(ws, new { type = "C# Script", scriptCode = code, scriptInputs = new[] { "pts", "n", "k" }, scriptOutputs = new[] { "r", "c" } });
        var scriptNode = await Node(ws, script);
        Assert.Equal(new[] { "pts", "n", "k" }, Names(scriptNode["inputs"]));
        Assert.Equal(new[] { "r", "c" }, Names(scriptNode["outputs"]));
        Assert.Equal(code, doc.Objects.OfType<CSharpScriptComponent>().Single(c => c.InstanceGuid.ToString() == script).Code);

        // Counted before the page connects, so the last check shows that the page's request added
        // no node.
        int count = doc.Objects.Count;
        using var page = new ClientWebSocket();
        // The Origin header is what a browser sends; the server must close such a connection, so
        // the first receive is a Close frame instead of an answer.
        page.Options.SetRequestHeader("Origin", "http://page.test");
        var timeout = new CancellationTokenSource(10000).Token;
        await page.ConnectAsync(new Uri($"ws://127.0.0.1:{McpServer.ActivePort}"), timeout);
        var request = new JObject { ["id"] = 1, ["method"] = "gh_add_node", ["params"] = new JObject { ["type"] = "Addition" } };
        await page.SendAsync(Encoding.UTF8.GetBytes(request.ToString()), WebSocketMessageType.Text, true, timeout);
        Assert.Equal(WebSocketMessageType.Close, (await page.ReceiveAsync(new byte[8192], timeout)).MessageType);
        Assert.Equal(count, (await Call(ws, "gh_get_canvas"))["result"]["nodes"].Count());
    }

    // A slider or a component's output goes to the named input; a wrong name lists the inputs.
    [Fact]
    public async Task ConnectPorts_WiresNamedInputs_AndWrongPortListsTheAvailableOnes()
    {
        using var ws = await StartServer();
        string slider = await AddNode(ws, new { type = "Number Slider" });
        string first = await AddNode(ws, new { type = "Addition" });
        string second = await AddNode(ws, new { type = "Addition" });

        // The slider is always wired with an empty source port name, and the Addition by its first
        // output's nickName, which is read from the canvas.
        var connect = (string source, string sourcePort, string target, string targetPort) =>
            Call(ws, "gh_connect_ports", new { sourceNode = source, sourcePort, targetNode = target, targetPort });
        Assert.Equal("connected", (string)(await connect(slider, "", first, "B"))["result"]);
        string output = (string)(await Node(ws, first))["outputs"][0]["nickName"];
        Assert.Equal("connected", (string)(await connect(first, output, second, "A"))["result"]);

        var firstInputs = (await Node(ws, first))["inputs"];
        // Input A of the first Addition stays unwired; only B got the slider.
        Assert.Empty(firstInputs.Single(p => (string)p["name"] == "A")["sources"]);
        Assert.Equal(slider, (string)firstInputs.Single(p => (string)p["name"] == "B")["sources"].Single()["parentGuid"]);
        var secondInputs = (await Node(ws, second))["inputs"];
        Assert.Equal(first, (string)secondInputs.Single(p => (string)p["name"] == "A")["sources"].Single()["parentGuid"]);

        string error = Error(await connect(slider, "", second, "Nope"));
        // The error must list the second node's input nicknames in brackets, joined by ", ", in
        // the order the canvas gives them.
        Assert.Contains($"[{string.Join(", ", secondInputs.Select(p => (string)p["nickName"]))}]", error);
    }

    // The canvas lists each node with its inputs, sources and slider values; deleting removes the
    // node, once; a malformed guid is refused.
    [Fact]
    public async Task GetCanvas_ListsNodes_AndDeleteNodeRemovesThem()
    {
        using var ws = await StartServer();
        string slider = await AddNode(ws, new { type = "Number Slider", sliderMin = 0, sliderMax = 9, sliderValue = 4 });
        string addition = await AddNode(ws, new { type = "Addition" });
        // The answer is not checked here; the canvas below shows whether the wire exists.
        await Call(ws, "gh_connect_ports", new { sourceNode = slider, sourcePort = "", targetNode = addition, targetPort = "A" });

        var nodes = (await Call(ws, "gh_get_canvas"))["result"]["nodes"];
        var sliderNode = nodes.Single(n => (string)n["guid"] == slider);
        Assert.Equal(9m, (decimal)sliderNode["sliderMax"]);
        Assert.Equal(4m, (decimal)sliderNode["sliderValue"]);
        var source = nodes.Single(n => (string)n["guid"] == addition)["inputs"].Single(p => (string)p["name"] == "A")["sources"].Single();
        // For a slider the source parameter and its parent are the slider itself, so both guids
        // equal the slider's guid.
        Assert.Equal((slider, slider), ((string)source["sourceGuid"], (string)source["parentGuid"]));

        Assert.Equal("deleted", (string)(await Call(ws, "gh_delete_node", new { guid = slider }))["result"]);
        Assert.Null(await Node(ws, slider));
        Assert.NotNull(await Node(ws, addition));
        // Deleting the same guid again is an error whose message contains that guid.
        Assert.Contains(slider, Error(await Call(ws, "gh_delete_node", new { guid = slider })));
        Assert.Equal("Invalid guid format: 12-ab", Error(await Call(ws, "gh_delete_node", new { guid = "12-ab" })));
    }

    // Search results page with skip and limit and match the query; other methods are refused.
    [Fact]
    public async Task SearchComponents_Pages_AndUnknownMethodIsNotImplemented()
    {
        using var ws = await StartServer();
        // An empty query matches every component; a limit of 100 fetches the full list, and it
        // needs more than 3 entries for the paging check to mean anything.
        var all = Names((await Call(ws, "gh_search_components", new { query = "", limit = 100 }))["result"]);
        Assert.True(all.Length > 3);
        var page = Names((await Call(ws, "gh_search_components", new { query = "", skip = 1, limit = 2 }))["result"]);
        // Skip 1 and limit 2 must return the second and third entries of the full list, in the
        // same order.
        Assert.Equal(all.Skip(1).Take(2), page);

        var found = (await Call(ws, "gh_search_components", new { query = "addition" }))["result"];
        // Exactly one component may match "addition", and its name must contain the query.
        Assert.Contains("addition", ((string)found.Single()["name"]).ToLowerInvariant());

        Assert.Contains("gh_fly not implemented", Error(await Call(ws, "gh_fly")));
    }

    // A new port stops the old server and starts one there; the same port leaves it running.
    [Fact]
    public async Task SetCopilotPort_MovesTheServer_AndSamePortKeepsIt()
    {
        using var old = await StartServer();
        // Kept to show later that nothing listens there any more.
        int oldPort = McpServer.ActivePort;
        int newPort = FreePort();

        // Setting a new port while the server runs moves it at once, with no start command, and
        // ActivePort follows.
        HostSession.Run("DFSetCopilotPort", $"{newPort}");
        Assert.Equal(newPort, McpServer.ActivePort);
        using var ws = await Connect(newPort);
        Assert.Equal("pong", (string)(await Call(ws, "ping"))["result"]);
        // Connecting to the old port must now fail.
        await Assert.ThrowsAsync<WebSocketException>(() => Connect(oldPort));

        // The same port again must leave the server running, so the connection opened before still
        // answers.
        HostSession.Run("DFSetCopilotPort", $"{newPort}");
        Assert.Equal("pong", (string)(await Call(ws, "ping"))["result"]);
    }
}
