/*
 * Rhino command that scales block instances on layers named "Trees" by random factors. A prompt
 * loop offers two modes. In global mode, Enter takes every visible instance in the document; in
 * selected mode, instances are picked by hand. Options switch between the modes and set the scale
 * range, and both are saved in the command's settings for later runs. Each qualifying instance is
 * scaled about its placement point by a uniform factor between the minimum and the maximum.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;

namespace DevilFruit
{
    public class DevilFruitTreesRandomnizerCommand : Command
    {
        public DevilFruitTreesRandomnizerCommand()
        {
            Instance = this;
        }

        public static DevilFruitTreesRandomnizerCommand Instance { get; private set; }

        public override string EnglishName => "DevilFruit_TreesRandomnizer";

        /// <summary>
        /// Matching is by the layer's own name only, ignoring case, so a sublayer named "Trees"
        /// under any parent also qualifies.
        /// </summary>
        private bool IsTreesLayer(Rhino.DocObjects.Layer layer, RhinoDoc doc)
        {
            return layer.Name.Equals("Trees", StringComparison.OrdinalIgnoreCase);
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The defaults 0.75 and 1.2 apply until a range has been saved.
            double minScale = Settings.GetDouble("MinScale", 0.75);
            double maxScale = Settings.GetDouble("MaxScale", 1.2);
            bool globalMode = Settings.GetBool("GlobalMode", true);

            IEnumerable<RhinoObject> targetObjects = null;

            // The loop runs again after every option change. It is left only once targetObjects
            // has been set or the command returns.
            while (true)
            {
                if (globalMode)
                {
                    // Direct Randomization Prompt
                    GetOption go = new GetOption();
                    go.SetCommandPrompt("Press Enter to randomize all trees");
                    go.AcceptNothing(true);

                    string[] modeOptions = { "Global", "Selected" };
                    // Index 0 marks Global as the current choice in this branch.
                    int modeOptionIndex = go.AddOptionList("Mode", modeOptions, 0);
                    int rangeOptionIndex = go.AddOption("Range", $"{minScale}_to_{maxScale}");

                    GetResult res = go.Get();
                    if (res == GetResult.Nothing)
                    {
                        // Locked instances are listed here as well, while hidden ones are left
                        // out.
                        ObjectEnumeratorSettings settings = new ObjectEnumeratorSettings
                        {
                            ObjectTypeFilter = ObjectType.InstanceReference,
                            NormalObjects = true,
                            LockedObjects = true,
                            HiddenObjects = false
                        };

                        targetObjects = doc.Objects.GetObjectList(settings);
                        break; // Proceed with randomization
                    }
                    else if (res == GetResult.Cancel)
                    {
                        return Result.Cancel;
                    }
                    else if (res == GetResult.Option)
                    {
                        CommandLineOption opt = go.Option();
                        if (opt.Index == modeOptionIndex)
                        {
                            // Choosing Selected sets globalMode to false, so the next pass of the
                            // outer loop shows the selection prompt.
                            globalMode = opt.CurrentListOptionIndex == 0;
                            Settings.SetBool("GlobalMode", globalMode);
                        }
                        else if (opt.Index == rangeOptionIndex)
                        {
                            double tempMin = minScale;
                            // The minimum must lie between 0.01 and 100. The maximum prompt uses
                            // that minimum as its lower bound, so max is never below min; for
                            // example, a minimum of 0.8 allows a maximum from 0.8 to 100.
                            // Cancelling either prompt leaves both values unchanged.
                            if (RhinoGet.GetNumber("Minimum scale factor", true, ref tempMin, 0.01, 100.0) == Result.Success)
                            {
                                double tempMax = maxScale;
                                if (RhinoGet.GetNumber("Maximum scale factor", true, ref tempMax, tempMin, 100.0) == Result.Success)
                                {
                                    minScale = tempMin;
                                    maxScale = tempMax;
                                    Settings.SetDouble("MinScale", minScale);
                                    Settings.SetDouble("MaxScale", maxScale);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Selection prompt
                    GetObject go = new GetObject();
                    go.SetCommandPrompt("Select trees to randomize");
                    go.GeometryFilter = ObjectType.InstanceReference;
                    go.SubObjectSelect = false;
                    go.GroupSelect = true;

                    bool modeSwitchedToGlobal = false;

                    // The options are built again on every pass so the Range label shows the
                    // values just entered.
                    while (true)
                    {
                        // Without clearing, each pass would add another copy of Mode and Range to
                        // the prompt.
                        go.ClearCommandOptions();

                        string[] modeOptions = { "Global", "Selected" };
                        int modeOptionIndex = go.AddOptionList("Mode", modeOptions, 1);
                        int rangeOptionIndex = go.AddOption("Range", $"{minScale}_to_{maxScale}");

                        GetResult res = go.GetMultiple(1, 0);
                        if (res == GetResult.Cancel)
                            return Result.Cancel;

                        if (res == GetResult.Option)
                        {
                            CommandLineOption opt = go.Option();
                            if (opt.Index == modeOptionIndex)
                            {
                                globalMode = opt.CurrentListOptionIndex == 0;
                                Settings.SetBool("GlobalMode", globalMode);

                                if (globalMode)
                                {
                                    // The flag stops the break after this loop from also leaving
                                    // the outer loop, so the outer loop goes on into the global
                                    // branch.
                                    modeSwitchedToGlobal = true;
                                    break; // Exit selection loop to break out to global mode
                                }
                            }
                            else if (opt.Index == rangeOptionIndex)
                            {
                                double tempMin = minScale;
                                if (RhinoGet.GetNumber("Minimum scale factor", true, ref tempMin, 0.01, 100.0) == Result.Success)
                                {
                                    double tempMax = maxScale;
                                    if (RhinoGet.GetNumber("Maximum scale factor", true, ref tempMax, tempMin, 100.0) == Result.Success)
                                    {
                                        minScale = tempMin;
                                        maxScale = tempMax;
                                        Settings.SetDouble("MinScale", minScale);
                                        Settings.SetDouble("MaxScale", maxScale);
                                    }
                                }
                            }
                        }
                        else if (res == GetResult.Object)
                        {
                            List<RhinoObject> selectedRhinoObjects = new List<RhinoObject>();
                            for (int i = 0; i < go.ObjectCount; i++)
                            {
                                selectedRhinoObjects.Add(go.Object(i).Object());
                            }
                            targetObjects = selectedRhinoObjects;
                            break;
                        }
                        else
                        {
                            // Any other result, such as Nothing, ends the command as a cancel.
                            return Result.Cancel;
                        }
                    }

                    if (!modeSwitchedToGlobal)
                        break; // Proceed with selection tree randomization
                }
            }

            // Execute randomization
            int count = 0;
            Random rand = new Random();

            foreach (RhinoObject rObj in targetObjects)
            {
                InstanceObject instance = rObj as InstanceObject;
                if (instance == null) continue;

                // Retrieve the layer index and then the layer from the document
                Layer objLayer = doc.Layers[rObj.Attributes.LayerIndex];
                if (!IsTreesLayer(objLayer, doc)) continue;

                // Perform blocks transformation: scale it at its origin
                Transform currentXform = instance.InstanceXform;
                // M03, M13 and M23 form the translation column of the instance transform, which is
                // the point where the definition's origin lands; an instance placed at (5,2,0)
                // gives (5,2,0).
                Point3d instancePoint = new Point3d(currentXform.M03, currentXform.M13, currentXform.M23);

                // Generate random scale factor
                double factor = minScale + rand.NextDouble() * (maxScale - minScale);
                // Scaling about the placement point keeps the tree standing where it is. The
                // factor is applied to the current transform, so repeated runs compound; 1.1 twice
                // gives 1.21.
                Transform scale = Transform.Scale(instancePoint, factor);

                // Apply transformation to object in the document context only; a locked
                // instance is not transformed and not counted.
                if (doc.Objects.Transform(instance.Id, scale, true) != Guid.Empty)
                    count++;
            }

            doc.Views.Redraw();
            RhinoApp.WriteLine($"Successfully randomized scale for {count} trees.");

            return Result.Success;
        }
    }
}
