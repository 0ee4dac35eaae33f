/*
 * Runs a local WebSocket endpoint that lets an outside client build and inspect a Grasshopper
 * definition through JSON requests that carry an id, a method and params. Start opens the listener
 * on the loopback address at the port from the plugin settings. Every text message goes through
 * HandleMessageWrapper, which answers ping itself and checks that the Grasshopper assembly is
 * loaded before handing off to HandleGrasshopperMessage. That method moves the work onto the Rhino
 * UI thread, picks or creates a document, and dispatches on the method name to add a component,
 * connect ports, list the canvas, delete a node or search the component library. Each reply echoes
 * the request id with either a result or an error object built by SendError, and the only shared
 * state is the static server and its port.
 */
using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Grasshopper;
using Grasshopper.Kernel;
using RhinoCommonGeometry = Rhino.Geometry;
using System;
using System.Linq;
using System.Collections.Generic;
using Grasshopper.Kernel.Special;
using Grasshopper.GUI;
using Grasshopper.GUI.Base;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace DevilFruit
{
    public static class McpServer
    {
        /// <summary>
        /// Null while no listener runs. Start treats a non-null value as already started, and both
        /// Stop and a failed Start reset it to null so that Start can be called again.
        /// </summary>
        private static WebSocketServer _server;
        /// <summary>
        /// Holds the port the listener was last asked to bind. It is set before the bind attempt,
        /// so it keeps the configured value even when starting failed.
        /// </summary>
        public static int ActivePort { get; private set; }

        public static void Start()
        {
            // Calling Start while a server exists keeps the existing listener and ignores a
            // changed port setting until Stop has run.
            if (_server != null) return;

            ActivePort = DevilFruitPlugin.Instance.PluginSettings.CopilotPort;
            try
            {
                _server = new WebSocketServer($"ws://127.0.0.1:{ActivePort}", true);
                // This callback runs once per accepted connection and wires that connection's
                // handlers. Messages from every connection end up in the same static handlers.
                _server.Start(socket =>
                {
                    socket.OnOpen = () =>
                    {
                        // A web page's connection always carries its Origin; the assistant's client
                        // sends none, so a page in the browser cannot drive the canvas.
                        if (!string.IsNullOrEmpty(socket.ConnectionInfo.Origin))
                        {
                            socket.Close();
                            return;
                        }
                        RhinoApp.WriteLine("[DevilFruit] Connected.");
                    };
                    socket.OnClose = () => RhinoApp.WriteLine("[DevilFruit] Disconnected.");
                    // Each text frame is handled on its own, and its reply goes back on the socket
                    // that sent it.
                    socket.OnMessage = message => HandleMessageWrapper(socket, message);
                });
                RhinoApp.WriteLine($"[DevilFruit] Grasshopper WebSocket Server started on ws://127.0.0.1:{ActivePort}");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[DevilFruit] FAILED to start Grasshopper WebSocket Server on port {ActivePort}. Error: {ex.Message}");
                // Clearing the field after a failed start lets a later Start retry instead of
                // returning early.
                _server = null;
            }
        }

        /// <summary>
        /// Does nothing when no server is running. Otherwise it clears the field, so Start can open
        /// a new listener afterwards, for example on a changed port.
        /// </summary>
        public static void Stop()
        {
            if (_server != null)
            {
                _server.Dispose();
                _server = null;
                RhinoApp.WriteLine("[DevilFruit] WebSocket Server stopped.");
            }
        }

        private static void HandleMessageWrapper(IWebSocketConnection socket, string message)
        {
            try
            {
                // Text that is not a JSON object makes Parse throw. The catch below only logs it,
                // so the client gets no reply to malformed input.
                var request = JObject.Parse(message);
                string method = request["method"]?.ToString();
                
                // Ping is answered before the Grasshopper check, so a client can test the
                // connection even when Grasshopper is not open.
                if (method == "ping") 
                {
                    socket.Send(JObject.FromObject(new { id = request["id"], result = "pong" }).ToString());
                    return;
                }

                // Checks the loaded assemblies by simple name instead of touching a Grasshopper
                // type, so this method can run when Grasshopper is absent.
                bool isGrasshopperLoaded = System.AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "Grasshopper");
                if (!isGrasshopperLoaded)
                {
                    SendError(socket, request["id"], "Grasshopper is not running. Please open Grasshopper in Rhino first!");
                    return;
                }
                
                // The whole request is passed on so that every reply can echo its id.
                HandleGrasshopperMessage(socket, request);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[DevilFruit] Message Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Keeping this method separate and never inlined means the JIT only resolves its
        /// Grasshopper types when it is first called, which happens after the assembly check has
        /// passed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void HandleGrasshopperMessage(IWebSocketConnection socket, JObject request)
        {
            try
            {
            // params may be missing or not an object, which leaves paramsObj null. Any method that
            // then reads it throws inside the UI-thread block, and that exception becomes an error
            // reply.
            string method = request["method"]?.ToString();
            var paramsObj = request["params"] as JObject;

            // All canvas work runs on Rhino's UI thread. Exceptions inside this block are caught
            // there and sent as errors, while the outer catch only sees failures to schedule the
            // block.
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                try
                {
                    // The document is chosen from three sources in turn: the active canvas's
                    // document, then the first one the document server yields, then a newly
                    // created one.
                    var doc = Grasshopper.Instances.ActiveCanvas?.Document;
                    RhinoApp.WriteLine($"[DevilFruit] ActiveCanvas is null: {Grasshopper.Instances.ActiveCanvas == null}");

                    if (doc == null)
                    {
                        foreach (var d in Grasshopper.Instances.DocumentServer)
                        {
                            doc = d;
                            break;
                        }
                    }

                    if (doc == null)
                    {
                        RhinoApp.WriteLine("[DevilFruit] No document found. Creating a new one...");
                        if (Grasshopper.Instances.DocumentEditor != null)
                        {
                            // The new document is read back from the active canvas afterwards. If
                            // there is no canvas, doc stays null and the request fails with an
                            // error below.
                            Grasshopper.Instances.DocumentEditor.ScriptAccess_NewDocument();
                            doc = Grasshopper.Instances.ActiveCanvas?.Document;
                        }
                        else
                        {
                            RhinoApp.WriteLine("[DevilFruit] DocumentEditor is null, attempting to instantiate empty document.");
                            // Without an editor, a bare document is registered with the document
                            // server and attached to the canvas when one exists, so later requests
                            // find it through the first or second lookup.
                            doc = new GH_Document();
                            Grasshopper.Instances.DocumentServer.AddDocument(doc);
                            if (Grasshopper.Instances.ActiveCanvas != null)
                            {
                                Grasshopper.Instances.ActiveCanvas.Document = doc;
                            }
                        }
                    }

                    RhinoApp.WriteLine($"[DevilFruit] Final doc is null: {doc == null}");

                    if (doc == null)
                    {
                        SendError(socket, request["id"], "No active Grasshopper document could be created.");
                        return;
                    }

                    if (method == "gh_add_node")
                    {
                        string typeName = paramsObj["type"]?.ToString();
                        // Missing coordinates default to 0, which places the node at the canvas
                        // origin.
                        float x = paramsObj["x"] != null ? paramsObj["x"].Value<float>() : 0;
                        float y = paramsObj["y"] != null ? paramsObj["y"].Value<float>() : 0;

                        // The lookup makes three passes over non-obsolete proxies: exact Name,
                        // then exact NickName, then a Name containing the text. Each pass ignores
                        // case and takes the first hit in server order, so a partial name is only
                        // used when no proxy is named or nicknamed exactly that.
                        var proxies = Grasshopper.Instances.ComponentServer.ObjectProxies.Where(p => !p.Obsolete);
                        var proxy = proxies.FirstOrDefault(p => string.Equals(p.Desc.Name, typeName, StringComparison.OrdinalIgnoreCase));
                        if (proxy == null) proxy = proxies.FirstOrDefault(p => string.Equals(p.Desc.NickName, typeName, StringComparison.OrdinalIgnoreCase));
                        // A null type finds no match in the two exact passes but makes IndexOf
                        // throw here, and that exception ends up as an error reply from the outer
                        // catch.
                        if (proxy == null) proxy = proxies.FirstOrDefault(p => p.Desc.Name.IndexOf(typeName, StringComparison.OrdinalIgnoreCase) >= 0);

                        if (proxy == null)
                        {
                            SendError(socket, request["id"], $"Component {typeName} not found or is obsolete.");
                            return;
                        }

                        // A null instance is reported as its own error, separate from a failed
                        // lookup.
                        var obj = proxy.CreateInstance();
                        if (obj == null)
                        {
                            SendError(socket, request["id"], $"Failed to create component {typeName}.");
                            return;
                        }

                        // Attributes are created first so that Pivot and Selected can be written
                        // to them.
                        obj.CreateAttributes();
                        obj.Attributes.Pivot = new PointF(x, y);
                        obj.Attributes.Selected = false;
                        // nickName is applied only when present; otherwise the component keeps its
                        // default nickname.
                        if (paramsObj["nickName"] != null) obj.NickName = paramsObj["nickName"].ToString();

                        if (obj is GH_NumberSlider slider)
                        {
                            try
                            {
                                // When both bounds are given they are put in order before
                                // assignment. For example, sliderMin 10 and sliderMax 2 give
                                // Minimum 2 and Maximum 10, and equal bounds set both to the same
                                // value.
                                if (paramsObj["sliderMin"] != null && paramsObj["sliderMax"] != null)
                                {
                                    decimal rawMin = paramsObj["sliderMin"].Value<decimal>();
                                    decimal rawMax = paramsObj["sliderMax"].Value<decimal>();
                                    if (rawMin < rawMax)
                                    {
                                        slider.Slider.Minimum = rawMin;
                                        slider.Slider.Maximum = rawMax;
                                    }
                                    else
                                    {
                                        slider.Slider.Maximum = rawMin;
                                        slider.Slider.Minimum = rawMax;
                                    }
                                }
                                else if (paramsObj["sliderMin"] != null)
                                {
                                    // A single bound is applied alone, and the slider keeps its
                                    // other existing bound.
                                    slider.Slider.Minimum = paramsObj["sliderMin"].Value<decimal>();
                                }
                                else if (paramsObj["sliderMax"] != null)
                                {
                                    slider.Slider.Maximum = paramsObj["sliderMax"].Value<decimal>();
                                }

                                if (paramsObj["sliderValue"] != null)
                                {
                                    // The value is set after the range, so it is applied against
                                    // the new bounds.
                                    slider.Slider.Value = paramsObj["sliderValue"].Value<decimal>();
                                }

                                if (paramsObj["sliderType"] != null)
                                {
                                    // The type name is compared in lower case, and any value other
                                    // than integer, even or odd falls back to Float.
                                    string type = paramsObj["sliderType"].ToString().ToLower();
                                    if (type == "integer") slider.Slider.Type = GH_SliderAccuracy.Integer;
                                    else if (type == "even") slider.Slider.Type = GH_SliderAccuracy.EvenIntegers;
                                    else if (type == "odd") slider.Slider.Type = GH_SliderAccuracy.OddIntegers;
                                    else slider.Slider.Type = GH_SliderAccuracy.Float;
                                }
                            }
                            catch (Exception ex)
                            {
                                RhinoApp.WriteLine("[DevilFruit] Failed to configure Number Slider: " + ex.Message);
                                SendError(socket, request["id"], "Failed to configure Number Slider: " + ex.Message);
                                // This return skips AddObject, so a slider that could not be
                                // configured never reaches the document.
                                return;
                            }
                        }

                        // Injection tries three targets in order: a ScriptSource object with a
                        // ScriptCode property, then a SetSource(string) method followed by
                        // VariableParameterMaintenance when that exists, and finally a Code
                        // property. The first one found receives the text and sets injected.
                        if (paramsObj["scriptCode"] != null)
                        {
                            try
                            {
                                bool injected = false;
                                var sourceProperty = obj.GetType().GetProperty("ScriptSource");
                                if (sourceProperty != null)
                                {
                                    var scriptSource = sourceProperty.GetValue(obj);
                                    // If ScriptSource returns null, GetType throws here and the
                                    // catch below reports the failure.
                                    RhinoApp.WriteLine("[DevilFruit] ScriptSource found! Type: " + scriptSource.GetType().FullName);
                                    // These property dumps only write to the Rhino command line;
                                    // they do not change which path is taken.
                                    foreach (var p in scriptSource.GetType().GetProperties())
                                    {
                                        RhinoApp.WriteLine($"[DevilFruit] ScriptSource Property: {p.Name} (CanWrite: {p.CanWrite})");
                                    }
                                    var codeProperty = scriptSource.GetType().GetProperty("ScriptCode");
                                    if (codeProperty != null)
                                    {
                                        RhinoApp.WriteLine($"[DevilFruit] Found ScriptCode property! CanWrite: {codeProperty.CanWrite}");
                                        codeProperty.SetValue(scriptSource, paramsObj["scriptCode"].ToString());
                                        injected = true;
                                    }
                                    else
                                    {
                                        RhinoApp.WriteLine("[DevilFruit] ScriptCode property NOT found on ScriptSource!");
                                    }
                                }
                                else
                                {
                                    RhinoApp.WriteLine("[DevilFruit] ScriptSource property NOT found on " + obj.GetType().Name + ". Checking for 'Code' property or 'SetSource' method...");
                                    var setSourceMethod = obj.GetType().GetMethod("SetSource", new Type[] { typeof(string) });
                                    if (setSourceMethod != null)
                                    {
                                        RhinoApp.WriteLine("[DevilFruit] Found 'SetSource' method (Rhino 8+)! Invoking...");
                                        setSourceMethod.Invoke(obj, new object[] { paramsObj["scriptCode"].ToString() });
                                        injected = true;
                                        var maintenanceMethod = obj.GetType().GetMethod("VariableParameterMaintenance");
                                        if (maintenanceMethod != null)
                                        {
                                            maintenanceMethod.Invoke(obj, null);
                                        }
                                    }
                                    else
                                    {
                                        var codeProperty = obj.GetType().GetProperty("Code");
                                        if (codeProperty != null)
                                        {
                                            RhinoApp.WriteLine($"[DevilFruit] Found Code property! CanWrite: {codeProperty.CanWrite}");
                                            codeProperty.SetValue(obj, paramsObj["scriptCode"].ToString());
                                            injected = true;
                                        }
                                        else
                                        {
                                            RhinoApp.WriteLine("[DevilFruit] 'Code' property NOT found on " + obj.GetType().Name + ". Dumping all properties:");
                                            foreach (var p in obj.GetType().GetProperties())
                                            {
                                                RhinoApp.WriteLine($"  - {p.Name} ({p.PropertyType.Name})");
                                            }
                                        }
                                    }
                                }

                                // SourceCodeChanged is looked up only after the code was stored,
                                // and it receives the target document. If the method is missing,
                                // that is logged and the node is still added.
                                if (injected)
                                {
                                    RhinoApp.WriteLine("[DevilFruit] Attempting to compile code...");
                                    var sourceCodeChangedMethod = obj.GetType().GetMethod("SourceCodeChanged");
                                    if (sourceCodeChangedMethod != null)
                                    {
                                        RhinoApp.WriteLine("[DevilFruit] Invoking SourceCodeChanged...");
                                        sourceCodeChangedMethod.Invoke(obj, new object[] { doc });
                                        RhinoApp.WriteLine("[DevilFruit] Code compiled successfully!");
                                    }
                                    else
                                    {
                                        RhinoApp.WriteLine("[DevilFruit] SourceCodeChanged method NOT found!");
                                    }
                                }
                                else
                                {
                                    // With no injection target the exception goes to the catch
                                    // below, so the node is not added and the client receives the
                                    // reason.
                                    throw new InvalidOperationException("no script code property on " + obj.GetType().Name);
                                }

                                // Renaming ports needs a component that both accepts variable
                                // parameters and exposes Params. Other script hosts keep their
                                // ports as they are.
                                if (obj is IGH_VariableParameterComponent varComp && obj is GH_Component component)
                                {
                                    if (paramsObj["scriptInputs"] != null)
                                    {
                                        var scriptInputs = paramsObj["scriptInputs"].ToObject<List<string>>();
                                        // Inputs are added until there are as many as names. For
                                        // example, 2 existing inputs and the names a, b, c create
                                        // one new input at index 2. A null from CreateParameter
                                        // stops the growth early.
                                        while (component.Params.Input.Count < scriptInputs.Count)
                                        {
                                            var newParam = varComp.CreateParameter(GH_ParameterSide.Input, component.Params.Input.Count);
                                            if (newParam == null) break;
                                            component.Params.RegisterInputParam(newParam);
                                        }
                                        // Only the first min(names, inputs) inputs are renamed.
                                        // Surplus existing inputs keep their names, and surplus
                                        // names are dropped when creation stopped early.
                                        for (int i = 0; i < Math.Min(scriptInputs.Count, component.Params.Input.Count); i++)
                                        {
                                            component.Params.Input[i].Name = scriptInputs[i];
                                            component.Params.Input[i].NickName = scriptInputs[i];
                                        }
                                    }
                                    if (paramsObj["scriptOutputs"] != null)
                                    {
                                        var scriptOutputs = paramsObj["scriptOutputs"].ToObject<List<string>>();
                                        // Outputs not named out count as already present, so new
                                        // outputs are created only for the names beyond them.
                                        int defaultOutputs = component.Params.Output.Count(p => !p.Name.Equals("out", StringComparison.OrdinalIgnoreCase));
                                        // For outputs out and a with the names x, y, z,
                                        // defaultOutputs is 1 and two outputs are created. The
                                        // renaming pass then maps a to x and the two new outputs
                                        // to y and z, skipping out.
                                        for (int i = defaultOutputs; i < scriptOutputs.Count; i++)
                                        {
                                            var newParam = varComp.CreateParameter(GH_ParameterSide.Output, component.Params.Output.Count);
                                            if (newParam == null) break;
                                            component.Params.RegisterOutputParam(newParam);
                                        }
                                        int customIndex = 0;
                                        for (int i = 0; i < component.Params.Output.Count && customIndex < scriptOutputs.Count; i++)
                                        {
                                            if (!component.Params.Output[i].Name.Equals("out", StringComparison.OrdinalIgnoreCase))
                                            {
                                                component.Params.Output[i].Name = scriptOutputs[customIndex];
                                                component.Params.Output[i].NickName = scriptOutputs[customIndex];
                                                customIndex++;
                                            }
                                        }
                                    }
                                    // Raised once, after all registrations and renames, so
                                    // listeners see the final set of ports.
                                    component.Params.OnParametersChanged();
                                }
                            }
                            catch (Exception ex)
                            {
                                RhinoApp.WriteLine("[DevilFruit] Failed to inject script code: " + ex.Message);
                                SendError(socket, request["id"], "Failed to inject script code: " + ex.Message);
                                return;
                            }
                        }

                        // The node joins the document only after every configuration step
                        // succeeded, so any failure above leaves the canvas unchanged.
                        doc.AddObject(obj, false, int.MaxValue);
                        // The instance GUID returned here is the handle that gh_delete_node
                        // requires and that gh_connect_ports accepts.
                        socket.Send(JObject.FromObject(new { id = request["id"], result = new { guid = obj.InstanceGuid.ToString() } }).ToString());
                    }
                    else if (method == "gh_connect_ports")
                    {
                        string srcNodeName = paramsObj["sourceNode"]?.ToString();
                        string srcPortName = paramsObj["sourcePort"]?.ToString();
                        string tgtNodeName = paramsObj["targetNode"]?.ToString();
                        string tgtPortName = paramsObj["targetPort"]?.ToString();

                        var objs = doc.Objects;
                        // A node matches on its GUID string ignoring case, or on a case-sensitive
                        // substring of its Name, NickName or runtime type name. The last match in
                        // document order wins, so when names repeat only a GUID picks a node
                        // reliably.
                        var srcObj = objs.LastOrDefault(o => o.InstanceGuid.ToString().Equals(srcNodeName, StringComparison.OrdinalIgnoreCase) || o.Name.Contains(srcNodeName) || o.NickName.Contains(srcNodeName) || o.GetType().Name.Contains(srcNodeName));
                        var tgtObj = objs.LastOrDefault(o => o.InstanceGuid.ToString().Equals(tgtNodeName, StringComparison.OrdinalIgnoreCase) || o.Name.Contains(tgtNodeName) || o.NickName.Contains(tgtNodeName) || o.GetType().Name.Contains(tgtNodeName));

                        if (srcObj != null && tgtObj != null)
                        {
                            IGH_Param srcParam = null;
                            string availableOutputs = "";
                            if (srcObj is IGH_Component srcComponent)
                            {
                                // Ports named or nicknamed out are hidden from matching. When
                                // exactly one port remains it is used even if the requested name
                                // does not match, so a component with a single other output
                                // connects whatever sourcePort says.
                                var outputs = srcComponent.Params.Output.Where(p => !string.Equals(p.Name, "out", StringComparison.OrdinalIgnoreCase) && !string.Equals(p.NickName, "out", StringComparison.OrdinalIgnoreCase)).ToList();
                                srcParam = outputs.FirstOrDefault(p => string.Equals(p.Name, srcPortName, StringComparison.OrdinalIgnoreCase) || string.Equals(p.NickName, srcPortName, StringComparison.OrdinalIgnoreCase));
                                if (srcParam == null && outputs.Count == 1)
                                {
                                    srcParam = outputs[0];
                                }
                                availableOutputs = string.Join(", ", outputs.Select(p => p.NickName));
                            }
                            else if (srcObj is IGH_Param srcGhParam)
                            {
                                // A standalone parameter object serves as its own port, so the
                                // requested port name is ignored for it.
                                srcParam = srcGhParam;
                                availableOutputs = srcGhParam.NickName;
                            }

                            IGH_Param tgtParam = null;
                            string availableInputs = "";
                            if (tgtObj is IGH_Component tgtComponent)
                            {
                                var inputs = tgtComponent.Params.Input.Where(p => !string.Equals(p.Name, "out", StringComparison.OrdinalIgnoreCase) && !string.Equals(p.NickName, "out", StringComparison.OrdinalIgnoreCase)).ToList();
                                // Target ports follow the same rules as the source side: out is
                                // hidden, names match ignoring case, and a lone remaining input is
                                // used as a fallback.
                                tgtParam = inputs.FirstOrDefault(p => string.Equals(p.Name, tgtPortName, StringComparison.OrdinalIgnoreCase) || string.Equals(p.NickName, tgtPortName, StringComparison.OrdinalIgnoreCase));
                                if (tgtParam == null && inputs.Count == 1)
                                {
                                    tgtParam = inputs[0];
                                }
                                availableInputs = string.Join(", ", inputs.Select(p => p.NickName));
                            }
                            else if (tgtObj is IGH_Param tgtGhParam)
                            {
                                tgtParam = tgtGhParam;
                                availableInputs = tgtGhParam.NickName;
                            }

                            if (srcParam != null && tgtParam != null)
                            {
                                // AddSource makes the target parameter read its data from the
                                // source parameter.
                                tgtParam.AddSource(srcParam);
                                socket.Send(JObject.FromObject(new { id = request["id"], result = "connected" }).ToString());
                            }
                            else
                            {
                                // The error lists the nicknames of the filtered ports, so the
                                // client can retry with a valid port name.
                                SendError(socket, request["id"], $"Port not found: {srcPortName} or {tgtPortName}. Available Src: [{availableOutputs}], Available Tgt: [{availableInputs}]");
                            }
                        }
                        else
                        {
                            SendError(socket, request["id"], "Node not found: " + srcNodeName + " or " + tgtNodeName);
                        }
                    }
                    else if (method == "gh_get_canvas")
                    {
                        // Builds one entry per document object in document order. Components get
                        // their inputs with upstream sources plus their outputs, and standalone
                        // parameters get one self-describing input.
                        var nodes = new JArray();
                        foreach (var obj in doc.Objects)
                        {
                            var nodeObj = new JObject
                            {
                                ["guid"] = obj.InstanceGuid.ToString(),
                                ["name"] = obj.Name,
                                ["nickName"] = obj.NickName,
                                ["description"] = obj.Description,
                                ["category"] = obj.Category,
                                ["subCategory"] = obj.SubCategory
                            };

                            if (obj is IGH_Component comp)
                            {
                                var inputsList = new JArray();
                                foreach (var p in comp.Params.Input)
                                {
                                    var sourcesList = new JArray();
                                    foreach (var src in p.Sources)
                                    {
                                        // The owner of a source is found through its top-level
                                        // attributes. When that chain yields null, the components
                                        // in the document are searched for one that owns the
                                        // source as an output, and as a last resort the source's
                                        // own GUID is reported.
                                        string parentGuid = src.Attributes?.GetTopLevel?.DocObject?.InstanceGuid.ToString();
                                        if (parentGuid == null)
                                        {
                                            var parentComp = doc.Objects.OfType<IGH_Component>().FirstOrDefault(c => c.Params.Output.Contains(src));
                                            parentGuid = parentComp?.InstanceGuid.ToString() ?? src.InstanceGuid.ToString();
                                        }

                                        sourcesList.Add(new JObject
                                        {
                                            ["sourceGuid"] = src.InstanceGuid.ToString(),
                                            ["sourceName"] = src.Name,
                                            ["sourceNickName"] = src.NickName,
                                            ["parentGuid"] = parentGuid
                                        });
                                    }
                                    inputsList.Add(new JObject
                                    {
                                        ["name"] = p.Name,
                                        ["nickName"] = p.NickName,
                                        ["sources"] = sourcesList
                                    });
                                }
                                nodeObj["inputs"] = inputsList;

                                var outputsList = new JArray();
                                foreach (var p in comp.Params.Output)
                                {
                                    // Outputs named out are left out, the same filter
                                    // gh_connect_ports uses, so every listed output is one it can
                                    // connect.
                                    if (p.Name.Equals("out", StringComparison.OrdinalIgnoreCase) || p.NickName.Equals("out", StringComparison.OrdinalIgnoreCase)) continue;

                                    outputsList.Add(new JObject
                                    {
                                        ["name"] = p.Name,
                                        ["nickName"] = p.NickName
                                    });
                                }
                                nodeObj["outputs"] = outputsList;
                            }
                            else if (obj is IGH_Param param)
                            {
                                var sourcesList = new JArray();
                                foreach (var src in param.Sources)
                                {
                                    string parentGuid = src.Attributes?.GetTopLevel?.DocObject?.InstanceGuid.ToString();
                                    if (parentGuid == null)
                                    {
                                        var parentComp = doc.Objects.OfType<IGH_Component>().FirstOrDefault(c => c.Params.Output.Contains(src));
                                        parentGuid = parentComp?.InstanceGuid.ToString() ?? src.InstanceGuid.ToString();
                                    }

                                    sourcesList.Add(new JObject
                                    {
                                        ["sourceGuid"] = src.InstanceGuid.ToString(),
                                        ["sourceName"] = src.Name,
                                        ["sourceNickName"] = src.NickName,
                                        ["parentGuid"] = parentGuid
                                    });
                                }
                                // A standalone parameter is reported as a single input entry
                                // describing itself and its sources, with an empty outputs list.
                                nodeObj["inputs"] = new JArray { new JObject { ["name"] = param.Name, ["nickName"] = param.NickName, ["sources"] = sourcesList } };
                                nodeObj["outputs"] = new JArray();

                                if (param is GH_NumberSlider slider)
                                {
                                    // Sliders also report their range and current value, so the
                                    // client can read back what gh_add_node set.
                                    nodeObj["sliderMin"] = slider.Slider.Minimum;
                                    nodeObj["sliderMax"] = slider.Slider.Maximum;
                                    nodeObj["sliderValue"] = slider.Slider.Value;
                                }
                            }
                            nodes.Add(nodeObj);
                        }
                        socket.Send(JObject.FromObject(new { id = request["id"], result = new { nodes = nodes } }).ToString());
                    }
                    else if (method == "gh_delete_node")
                    {
                        string guidStr = paramsObj["guid"]?.ToString();
                        // Deletion accepts only a parseable GUID, while connecting also accepts
                        // names.
                        if (Guid.TryParse(guidStr, out Guid instanceGuid))
                        {
                            var obj = doc.Objects.FirstOrDefault(o => o.InstanceGuid == instanceGuid);
                            if (obj != null)
                            {
                                doc.RemoveObject(obj, false);
                                socket.Send(JObject.FromObject(new { id = request["id"], result = "deleted" }).ToString());
                            }
                            else
                            {
                                SendError(socket, request["id"], "Node not found for deletion: " + guidStr);
                            }
                        }
                        else
                        {
                            SendError(socket, request["id"], "Invalid guid format: " + guidStr);
                        }
                    }
                    else if (method == "gh_search_components")
                    {
                        // An empty query matches every non-obsolete proxy, because IndexOf of an
                        // empty string returns 0.
                        string query = paramsObj["query"]?.ToString() ?? "";
                        int skip = paramsObj["skip"] != null ? paramsObj["skip"].Value<int>() : 0;
                        // Paging happens before instantiation. With skip 5 and limit 5 the sixth
                        // to tenth matches are taken, and any of them that fail to instantiate or
                        // are neither a component nor a parameter are dropped, so a page can hold
                        // fewer than limit entries.
                        int limit = paramsObj["limit"] != null ? paramsObj["limit"].Value<int>() : 5;

                        var results = Grasshopper.Instances.ComponentServer.ObjectProxies
                            .Where(p => !p.Obsolete)
                            .Where(p =>
                                p.Desc.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                p.Desc.NickName.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                p.Desc.Description.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                            .Skip(skip)
                            .Take(limit);

                        var list = new JArray();
                        foreach (var r in results)
                        {
                            // Create temporary instance to retrieve parameters
                            try
                            {
                                // Instances are created only to read their port lists and are
                                // never added to the document.
                                var tempInstance = r.CreateInstance();
                                if (tempInstance is IGH_Component comp)
                                {
                                    var inputs = comp.Params.Input.Select(p => new { name = p.Name, nickName = p.NickName, description = p.Description });
                                    var outputs = comp.Params.Output.Where(p => !p.Name.Equals("out", StringComparison.OrdinalIgnoreCase) && !p.NickName.Equals("out", StringComparison.OrdinalIgnoreCase)).Select(p => new { name = p.Name, nickName = p.NickName, description = p.Description });
                                    list.Add(JObject.FromObject(new
                                    {
                                        name = r.Desc.Name,
                                        nickName = r.Desc.NickName,
                                        category = r.Desc.Category,
                                        subCategory = r.Desc.SubCategory,
                                        description = r.Desc.Description,
                                        inputs = inputs,
                                        outputs = outputs
                                    }));
                                }
                                else if (tempInstance is IGH_Param)
                                {
                                    // Parameters are flagged with isParam and given empty port
                                    // lists, which tells the client they carry no named ports.
                                    list.Add(JObject.FromObject(new
                                    {
                                        name = r.Desc.Name,
                                        nickName = r.Desc.NickName,
                                        category = r.Desc.Category,
                                        subCategory = r.Desc.SubCategory,
                                        description = r.Desc.Description,
                                        isParam = true,
                                        inputs = new JArray(),
                                        outputs = new JArray()
                                    }));
                                }
                            }
                            catch
                            {
                                // Skip if instantiation fails
                            }
                        }
                        socket.Send(JObject.FromObject(new { id = request["id"], result = list }).ToString());
                    }
                    else
                    {
                        // Unknown methods still fall through to the solution refresh below.
                        SendError(socket, request["id"], "Method " + method + " not implemented.");
                    }
                    
                    // A new solution runs after every branch that did not return early, including
                    // unknown methods and port or node errors in the other branches. The
                    // early-return failures in gh_add_node and the missing-document case skip it.
                    doc.NewSolution(false);
                }
                catch (Exception e)
                {
                    RhinoApp.WriteLine("[DevilFruit] Exception in HandleMessage: " + e.Message + "\n" + e.StackTrace);
                    // The id is echoed so the client can match this failure to its pending
                    // request.
                    SendError(socket, request["id"], e.Message);
                }
            }));
            }
            catch (Exception ex)
            {
                // Only failures before the UI-thread block is queued land here. They are logged
                // and the client gets no reply.
                RhinoApp.WriteLine("[DevilFruit] Error in HandleGrasshopperMessage: " + ex.Message);
            }
        }

        /// <summary>
        /// Every failure uses the JSON-RPC internal-error code, with the message carrying the
        /// detail. id is null when the request had none.
        /// </summary>
        private static void SendError(IWebSocketConnection socket, JToken id, string message)
        {
            socket.Send(JObject.FromObject(new { id = id, error = new { code = -32603, message = message } }).ToString());
        }
    }
}
