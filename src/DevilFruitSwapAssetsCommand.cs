/*
 * Rhino command that replaces selected block instances with blocks chosen in a gallery window.
 * Each chosen .3dm file becomes a block definition named after the file, linked and embedded from
 * that file, unless a definition with that name already exists. Every selected instance is then
 * added again using one of these definitions picked at random, with its old transform and
 * attributes, and the old instance is deleted.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace DevilFruit
{
    public class DevilFruitSwapAssetsCommand : Command
    {
        public DevilFruitSwapAssetsCommand()
        {
            Instance = this;
        }

        public static DevilFruitSwapAssetsCommand Instance { get; private set; }

        public override string EnglishName => "DevilFruit_SwapAssets";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // 1. Pick Target Blocks (Assets)
            Rhino.Input.Custom.GetObject go = new Rhino.Input.Custom.GetObject();
            go.SetCommandPrompt("Select assets (blocks) to swap out");
            go.GeometryFilter = ObjectType.InstanceReference;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);

            GetResult res = go.GetMultiple(1, 0);
            if (res != GetResult.Object)
                return Result.Cancel;

            ObjRef[] refs = go.Objects();
            if (refs == null || refs.Length == 0)
                return Result.Cancel;

            // Collect selected instances
            List<Guid> selectedInstanceIds = new List<Guid>();
            foreach (ObjRef oRef in refs)
            {
                // Only ids are kept here. An instance that can no longer be found as an
                // InstanceObject is skipped in the swap loop below.
                selectedInstanceIds.Add(oRef.ObjectId);
            }

            // 2. Open Image Gallery Window to select new assets
            AssetSelectionWindow window = new AssetSelectionWindow(DevilFruitSettings.DefaultAssetsFolder);
            System.Windows.Application app = System.Windows.Application.Current;
            
            bool? dialogResult = false;
            if (app?.Dispatcher != null)
            {
                // When a WPF Application exists, the modal dialog runs through its dispatcher on
                // the UI thread; otherwise it is shown directly on the calling thread.
                app.Dispatcher.Invoke(() =>
                {
                    dialogResult = window.ShowDialog();
                });
            }
            else
            {
                dialogResult = window.ShowDialog();
            }

            // A null result (window closed) and false both count as a cancel, as does an empty
            // selection.
            if (dialogResult != true || window.SelectedAssetPaths.Count == 0)
            {
                RhinoApp.WriteLine("Asset selection canceled.");
                return Result.Cancel;
            }

            // 3. Load .3dm File References into Rhino InstanceDefinitions
            List<string> selectedPaths = window.SelectedAssetPaths;
            List<string> loadedDefNames = new List<string>();
            List<int> loadedDefIndices = new List<int>();

            foreach (string path in selectedPaths)
            {
                // The definition name is the file name without its extension, so "Oak_01.3dm"
                // becomes "Oak_01". Files with the same name in different folders map to one
                // definition.
                string defName = Path.GetFileNameWithoutExtension(path);

                // Check if definition is already loaded in document
                InstanceDefinition existingDef = doc.InstanceDefinitions.Find(defName);
                // Any existing definition with this name is reused as it is, whatever its source,
                // and the file is not read again.
                if (existingDef == null)
                {
                    // Create new definition stub and link source archive
                    int defIndex = -1;
                    try
                    {
                        // An empty definition is created first, then linked to the file, which
                        // fills in its geometry; it is deleted again when the link fails, so a
                        // later run does not find it by name and reuse it empty.
                        defIndex = doc.InstanceDefinitions.Add(
                            defName,
                            "DevilFruit Asset",
                            Point3d.Origin,
                            new GeometryBase[0],
                            new ObjectAttributes[0]);

                        if (defIndex >= 0)
                        {
                            Rhino.FileIO.FileReference fileRef = Rhino.FileIO.FileReference.CreateFromFullPath(path);
                            // LinkedAndEmbedded keeps the link to the file and also stores its
                            // geometry in the document; the last argument makes the update quiet.
                            if (doc.InstanceDefinitions.ModifySourceArchive(defIndex, fileRef, InstanceDefinitionUpdateType.LinkedAndEmbedded, true))
                            {
                                loadedDefNames.Add(defName);
                                loadedDefIndices.Add(defIndex);
                            }
                            else
                            {
                                RhinoApp.WriteLine("Failed to load asset geometry from: " + path);
                                doc.InstanceDefinitions.Delete(defIndex, true, true);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine("Exception loading asset: " + ex.Message);
                        if (defIndex >= 0) doc.InstanceDefinitions.Delete(defIndex, true, true);
                    }
                }
                else
                {
                    loadedDefNames.Add(defName);
                    loadedDefIndices.Add(existingDef.Index);
                }
            }

            // Failure is returned only when none of the chosen files produced a usable definition.
            if (loadedDefIndices.Count == 0)
            {
                RhinoApp.WriteLine("No valid assets were loaded from your selection.");
                return Result.Failure;
            }

            // 4. Swap objects while keeping transforms and origin coordinate attributes intact
            Random rand = new Random();
            int swappedCount = 0;

            foreach (Guid id in selectedInstanceIds)
            {
                InstanceObject oldInstance = doc.Objects.FindId(id) as InstanceObject;
                if (oldInstance == null) continue;

                // Randomly select one of the new asset definitions
                int randomIdx = rand.Next(loadedDefIndices.Count);
                int newDefIndex = loadedDefIndices[randomIdx];

                // Retrieve old attributes (layer, color, name)
                Transform oldXform = oldInstance.InstanceXform;
                // Reusing the old attributes keeps the replacement on the same layer with the same
                // name and display settings.
                ObjectAttributes attributes = oldInstance.Attributes;

                // Replace block reference
                Guid newId = doc.Objects.AddInstanceObject(newDefIndex, oldXform, attributes);
                // The old instance is deleted only after the new one has been added, so a failed
                // add leaves the original in place and uncounted.
                if (newId != Guid.Empty)
                {
                    // Delete old instance
                    doc.Objects.Delete(id, true);
                    swappedCount++;
                }
            }

            doc.Views.Redraw();
            RhinoApp.WriteLine($"Successfully swapped {swappedCount} assets in place.");

            return Result.Success;
        }
    }
}
