/*
 * Defines three Rhino commands: one shows a single email-crafting window, one places blocks from
 * asset files at chosen points, and one drops existing block instances vertically onto terrain
 * geometry. The insert command gathers points first, either from pre-selected point objects or
 * from an interactive loop with three modes that the user switches between through command-line
 * options. It then shows an asset picker dialog, loads each chosen file as a block definition, and
 * places one randomly chosen block per point on an "Assets" layer with a child layer per category.
 * Scale options are stored in the command's persistent settings, so they carry over between runs
 * and are read again when the blocks are placed. The land command merges the selected surfaces and
 * meshes into one mesh and casts a vertical ray up and down from each block's insertion point to
 * find the nearest hit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Grasshopper;
using Rhino;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace DevilFruit
{
    /// <summary>
    /// Keeps at most one email-crafter window open per command object. Running the command again
    /// while that window is visible brings it to the front instead of opening another.
    /// </summary>
    public class DevilFruitEmailCrafterCommand : Rhino.Commands.Command
    {
        /// <summary>
        /// Holds the open window, or null when none has been shown or the last one closed. The
        /// Closed handler below resets it to null.
        /// </summary>
        private EmailCrafterWindow _window;

        public DevilFruitEmailCrafterCommand()
        {
            // Each constructor stores itself in the static Instance property, so it holds the most
            // recently constructed command object.
            Instance = this;
        }

        public static DevilFruitEmailCrafterCommand Instance { get; private set; }

        public override string EnglishName => "DevilFruitEmailCrafter";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // If UI exists and is visible, just activate it
            if (_window != null && _window.IsVisible)
            {
                _window.Activate();
                return Rhino.Commands.Result.Success;
            }

            // The window receives the plugin's shared settings object rather than a copy made
            // here.
            var settings = DevilFruitPlugin.Instance.PluginSettings;

            // This runs when there is no window or the stored one is hidden, and the new window
            // replaces the stored reference.
            _window = new EmailCrafterWindow(settings);
            // Clearing the field on close makes the next run build a fresh window instead of
            // calling Activate on a closed one.
            _window.Closed += (s, e) =>
            {
                _window = null;
            };
            _window.Show();

            return Rhino.Commands.Result.Success;
        }
    }

    /// <summary>
    /// Inserts asset blocks at a set of points. Point gathering runs synchronously on the command
    /// line, and the asset dialog and insertion run afterwards.
    /// </summary>
    public class DevilFruitInsertAssetsCommand : Rhino.Commands.Command
    {
        public DevilFruitInsertAssetsCommand()
        {
            Instance = this;
        }

        public static DevilFruitInsertAssetsCommand Instance { get; private set; }

        public override string EnglishName => "DevilFruit_InsertAssets";

        /// <summary>
        /// Returns Success as soon as the dialog is queued or shown. Cancel is returned only when
        /// no points were gathered.
        /// </summary>
        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // 1. Get insertion points (selected or new)
            List<Point3d> selectedPoints = GetInsertionPoints(doc, out List<Guid> pointIds);

            // GetInsertionPoints returns an empty list whenever the user cancels before any point
            // exists, so this test covers cancellation.
            if (selectedPoints.Count == 0)
            {
                RhinoApp.WriteLine("Command canceled or no points selected.");
                return Rhino.Commands.Result.Cancel;
            }

            // Read option toggle: Should point objects be deleted after insertion?
            bool deleteSelectedPoints = Settings.GetBool("DeleteSelectedPoints", false);

            // 2. Launch WPF asset selection window on UI Thread to prevent blocking
            var app = System.Windows.Application.Current;
            // With a WPF Application present, BeginInvoke queues the dialog on its dispatcher, so
            // the command finishes before the dialog opens. Without one, the dialog opens modally
            // right here.
            if (app?.Dispatcher != null)
            {
                app.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Passing null instead of the ids tells InsertAssetsAtPoints to keep the point
                    // objects. pointIds only ever holds ids of existing point objects, because
                    // locations picked by clicking have none.
                    ShowAssetSelectionWindow(doc, selectedPoints, deleteSelectedPoints ? pointIds : null);
                }));
            }
            else
            {
                ShowAssetSelectionWindow(doc, selectedPoints, deleteSelectedPoints ? pointIds : null);
            }

            return Rhino.Commands.Result.Success;
        }

        /// <summary>
        /// Returns the gathered locations and fills pointIds with the ids of any point objects they
        /// came from. Pre-selected points take priority and skip all prompting. Otherwise a loop
        /// runs over three modes selected by menuState, and it ends when points are confirmed,
        /// objects are selected, or the user cancels.
        /// </summary>
        private List<Point3d> GetInsertionPoints(RhinoDoc doc, out List<Guid> pointIds)
        {
            var points = new List<Point3d>();
            pointIds = new List<Guid>();

            // Try to use pre-selected points first
            var selectedObjects = doc.Objects.GetSelectedObjects(false, false);
            // Only objects whose geometry is a point count. Other selected objects are ignored.
            foreach (var obj in selectedObjects)
            {
                if (obj.Geometry is Point point)
                {
                    points.Add(point.Location);
                    pointIds.Add(obj.Id);
                }
            }

            if (points.Count > 0)
            {
                // Clearing the selection keeps the used points from staying highlighted once the
                // command moves on to the asset dialog.
                doc.Objects.UnselectAll();
                return points;
            }

            // No points selected, proceed to pick interactively with options saved in plugin settings
            bool deleteSelectedPoints = Settings.GetBool("DeleteSelectedPoints", false);
            bool randomScale = Settings.GetBool("InsertRandomScale", true);
            double minScale = Settings.GetDouble("InsertMinScale", 0.85);
            double maxScale = Settings.GetDouble("InsertMaxScale", 1.15);
            // Stays null until surfaces are chosen in mode 2. After that, placement picks are
            // constrained to this merged mesh.
            Mesh pickSurfaceMesh = null;
            int menuState = 0; // 0 = placement picking, 1 = object selection, 2 = surface picking

            // Each pass builds a fresh getter for the current mode. Options that only change a
            // value or switch modes fall through to the next pass, and the loop is left only
            // through break or return.
            while (true)
            {
                if (menuState == 0)
                {
                    // MODE: PlacePoints
                    GetPoint placeGp = new GetPoint();
                    // The prompt depends on whether any points exist yet and whether a surface
                    // constraint is set.
                    string placePrompt = points.Count == 0
                        ? (pickSurfaceMesh == null
                            ? "Pick location to insert asset"
                            : "Pick location on surfaces to insert asset")
                        : "Pick next location to insert asset (Press Enter when done)";
                    
                    placeGp.SetCommandPrompt(placePrompt);
                    // Pressing Enter is accepted only after at least one point exists, which ends
                    // placement. With zero points, Enter is not accepted.
                    placeGp.AcceptNothing(points.Count > 0);

                    if (pickSurfaceMesh != null)
                    {
                        // Passing false means picks must land on the mesh itself rather than
                        // anywhere in space.
                        placeGp.Constrain(pickSurfaceMesh, false);
                    }

                    OptionToggle randomScaleOption = new OptionToggle(randomScale, "No", "Yes");
                    placeGp.AddOptionToggle("RandomScale", ref randomScaleOption);
                    // The option's label shows the current range, for example "0.85_to_1.15" with
                    // the default settings.
                    int optScaleRange = placeGp.AddOption("ScaleRange", $"{minScale}_to_{maxScale}");
                    int optSelectPoints = placeGp.AddOption("SelectPoints");
                    int optSelectSurfaces = placeGp.AddOption("SelectSurfaces");

                    if (points.Count > 0)
                    {
                        // Draws a rubber-band line from the last picked point to the cursor.
                        placeGp.DrawLineFromPoint(points[points.Count - 1], true);
                    }

                    // Redraws every point picked so far in red while the cursor moves, because
                    // these picks are not added to the document as objects.
                    placeGp.DynamicDraw += (sender, e) =>
                    {
                        foreach (var pt in points)
                        {
                            e.Display.DrawPoint(pt, Rhino.Display.PointStyle.RoundSimple, 3, System.Drawing.Color.Red);
                        }
                    };

                    GetResult placeRes = placeGp.Get();

                    if (placeRes == GetResult.Point)
                    {
                        // Picked locations are added without an object id, so they are never
                        // candidates for deletion.
                        points.Add(placeGp.Point());
                    }
                    else if (placeRes == GetResult.Option)
                    {
                        var op = placeGp.Option();
                        if (op.Index == optScaleRange)
                        {
                            // The minimum is limited to 0.01 through 100. Cancelling either prompt
                            // skips saving and re-enters the same mode.
                            if (RhinoGet.GetNumber("Minimum scale factor", true, ref minScale, 0.01, 100.0) != Rhino.Commands.Result.Success) continue;
                            // The lower bound of the maximum is the new minimum, so the stored
                            // range never has maximum below minimum. For example, a minimum of 0.9
                            // rejects a maximum of 0.8.
                            if (RhinoGet.GetNumber("Maximum scale factor", true, ref maxScale, minScale, 100.0) != Rhino.Commands.Result.Success) continue;
                            Settings.SetDouble("InsertMinScale", minScale);
                            Settings.SetDouble("InsertMaxScale", maxScale);
                        }
                        else if (op.Index == optSelectPoints)
                        {
                            menuState = 1;
                        }
                        else if (op.Index == optSelectSurfaces)
                        {
                            menuState = 2;
                        }
                        else
                        {
                            // The toggle is the only option left, so any other option index means
                            // the RandomScale toggle changed.
                            randomScale = randomScaleOption.CurrentValue;
                            Settings.SetBool("InsertRandomScale", randomScale);
                        }
                    }
                    else if (placeRes == GetResult.Nothing && points.Count > 0)
                    {
                        break; // Finish picking
                    }
                    else
                    {
                        // Cancel or Escape with no points ends the command. If points already
                        // exist, it keeps them just as Enter does.
                        if (points.Count == 0) return new List<Point3d>(); // Cancelled
                        break;
                    }
                }
                else if (menuState == 1)
                {
                    // MODE: SelectPoints
                    GetObject selectGo = new GetObject();
                    selectGo.SetCommandPrompt("Select point objects for asset insertion");
                    selectGo.GeometryFilter = Rhino.DocObjects.ObjectType.Point;
                    // Pre-selection is turned off so the selection that was already checked above
                    // is not picked up again here.
                    selectGo.EnablePreSelect(false, false);
                    selectGo.EnablePostSelect(true);

                    OptionToggle deleteOption = new OptionToggle(deleteSelectedPoints, "No", "Yes");
                    OptionToggle randomScaleOption = new OptionToggle(randomScale, "No", "Yes");

                    selectGo.ClearCommandOptions();
                    selectGo.AddOptionToggle("DeleteSelectedPoints", ref deleteOption);
                    selectGo.AddOptionToggle("RandomScale", ref randomScaleOption);
                    int optScaleRange = selectGo.AddOption("ScaleRange", $"{minScale}_to_{maxScale}");
                    int optPickLocations = selectGo.AddOption("PickLocations");
                    int optSelectSurfaces = selectGo.AddOption("SelectSurfaces");

                    // Any number of objects, with at least one, can be selected.
                    GetResult selectRes = selectGo.GetMultiple(1, 0);

                    if (selectRes == GetResult.Option)
                    {
                        var op = selectGo.Option();
                        if (op.Index == optScaleRange)
                        {
                            if (RhinoGet.GetNumber("Minimum scale factor", true, ref minScale, 0.01, 100.0) != Rhino.Commands.Result.Success) continue;
                            if (RhinoGet.GetNumber("Maximum scale factor", true, ref maxScale, minScale, 100.0) != Rhino.Commands.Result.Success) continue;
                            Settings.SetDouble("InsertMinScale", minScale);
                            Settings.SetDouble("InsertMaxScale", maxScale);
                        }
                        else if (op.Index == optPickLocations)
                        {
                            menuState = 0;
                        }
                        else if (op.Index == optSelectSurfaces)
                        {
                            menuState = 2;
                        }
                        else
                        {
                            // The same handler saves both toggles, because the option index alone
                            // does not show which toggle changed.
                            deleteSelectedPoints = deleteOption.CurrentValue;
                            Settings.SetBool("DeleteSelectedPoints", deleteSelectedPoints);

                            randomScale = randomScaleOption.CurrentValue;
                            Settings.SetBool("InsertRandomScale", randomScale);
                        }
                    }
                    else if (selectRes == GetResult.Object)
                    {
                        // Object selected
                        foreach (var objRef in selectGo.Objects())
                        {
                            // These points are added after any that were already picked in
                            // placement mode, and their ids are recorded so they can be deleted.
                            if (objRef.Geometry() is Point point)
                            {
                                points.Add(point.Location);
                                pointIds.Add(objRef.ObjectId);
                            }
                        }
                        // Selecting objects ends gathering right away, without going back to
                        // placement mode.
                        break;
                    }
                    else
                    {
                        // Cancelling with nothing gathered returns an empty list. Otherwise the
                        // points collected so far are kept.
                        if (points.Count == 0) return new List<Point3d>(); // Cancelled
                        break;
                    }
                }
                else if (menuState == 2)
                {
                    // MODE: SelectSurfaces
                    GetObject surfaceGo = new GetObject();
                    surfaceGo.SetCommandPrompt("Select surfaces or polysurfaces to pick points on");
                    surfaceGo.GeometryFilter = Rhino.DocObjects.ObjectType.Surface | Rhino.DocObjects.ObjectType.PolysrfFilter;
                    // Sub-object selection lets the user pick single faces of a polysurface, and
                    // each picked face is handled on its own below.
                    surfaceGo.SubObjectSelect = true;
                    surfaceGo.EnablePreSelect(false, false);
                    surfaceGo.EnablePostSelect(true);

                    int optPickLocations = surfaceGo.AddOption("PickLocations");
                    int optSelectPoints = surfaceGo.AddOption("SelectPoints");

                    GetResult surfaceRes = surfaceGo.GetMultiple(1, 0);

                    if (surfaceRes == GetResult.Option)
                    {
                        var op = surfaceGo.Option();
                        if (op.Index == optPickLocations)
                        {
                            menuState = 0;
                        }
                        else if (op.Index == optSelectPoints)
                        {
                            menuState = 1;
                        }
                    }
                    else if (surfaceRes == GetResult.Object)
                    {
                        var surfaceMeshes = new List<Mesh>();
                        foreach (var objRef in surfaceGo.Objects())
                        {
                            // A picked face is copied into its own brep, so only that face is
                            // meshed and not the whole polysurface.
                            var face = objRef.Face();
                            if (face != null)
                            {
                                Brep duplicated = face.DuplicateFace(false);
                                if (duplicated != null)
                                {
                                    var meshes = Mesh.CreateFromBrep(duplicated, MeshingParameters.FastRenderMesh);
                                    if (meshes != null) surfaceMeshes.AddRange(meshes);
                                }
                            }
                            else
                            {
                                var brep = objRef.Brep();
                                if (brep != null)
                                {
                                    var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
                                    if (meshes != null) surfaceMeshes.AddRange(meshes);
                                }
                            }
                        }

                        // A new selection replaces any earlier constraint mesh instead of adding
                        // to it. If no mesh was produced, the mode stays at 2 and asks again.
                        if (surfaceMeshes.Count > 0)
                        {
                            // The render meshes from every picked object are merged into one mesh,
                            // because the point getter is constrained to a single mesh.
                            pickSurfaceMesh = new Mesh();
                            foreach(var m in surfaceMeshes) pickSurfaceMesh.Append(m);
                            menuState = 0;
                        }
                    }
                    else
                    {
                        // Cancelling with no points and no constraint mesh aborts. In every other
                        // case the user goes back to placement mode.
                        if (points.Count == 0 && pickSurfaceMesh == null) return new List<Point3d>(); // Cancelled
                        menuState = 0;
                    }
                }
            }

            return points;
        }

        /// <summary>
        /// Shows the asset picker modally. Blocks are inserted only when the dialog returns true
        /// with at least one path.
        /// </summary>
        private void ShowAssetSelectionWindow(RhinoDoc doc, List<Point3d> points, List<Guid> pointIdsToDelete)
        {
            var window = new AssetSelectionWindow(DevilFruitSettings.DefaultAssetsFolder);
            var result = window.ShowDialog();

            if (result == true && window.SelectedAssetPaths.Count > 0)
            {
                // When billboarding is off, a notice dialog offers to turn it on. Insertion goes
                // ahead whether or not the user accepts.
                if (!BillboardManager.IsEnabled)
                {
                    var noticeDialog = new EnableFaceCameraNoticeWindow();
                    if (noticeDialog.ShowDialog() == true)
                    {
                        BillboardManager.Enable(doc);
                        RhinoApp.WriteLine("Asset billboarding enabled. Assets will update to face the camera when view changes finish.");
                    }
                }

                InsertAssetsAtPoints(doc, points, window.SelectedAssetPaths, pointIdsToDelete);
            }
            else
            {
                RhinoApp.WriteLine("Asset selection canceled.");
            }
        }

        /// <summary>
        /// Works in two phases. First it turns each asset path into a block definition name, and
        /// then it places one instance per point. Points are deleted only after at least one
        /// instance was added.
        /// </summary>
        private void InsertAssetsAtPoints(RhinoDoc doc, List<Point3d> points, List<string> assetPaths, List<Guid> pointIdsToDelete)
        {
            if (points.Count == 0 || assetPaths.Count == 0)
                return;

            // A fresh Random per call drives both the block choice and the scale factor.
            var random = new Random();
            var insertedCount = 0;
            var loadedBlockNames = new List<string>();

            // Pre-load InstanceDefinitions from asset files
            foreach (var path in assetPaths)
            {
                // The block name comes from the file name alone. For example, ".../Trees/Oak.3dm"
                // becomes "Oak", so two files with the same name in different folders map to one
                // definition.
                string blockName = System.IO.Path.GetFileNameWithoutExtension(path);

                // If block already exists in document, we can use it
                if (doc.InstanceDefinitions.Find(blockName) != null)
                {
                    // An existing definition with this name is reused without reading the file
                    // again.
                    loadedBlockNames.Add(blockName);
                    continue;
                }

                try
                {
                    // Create a new instance definition from the file geometry
                    int definitionIndex = doc.InstanceDefinitions.Add(
                        blockName,
                        "DevilFruit Asset",
                        Point3d.Origin,
                        new GeometryBase[] { },
                        new Rhino.DocObjects.ObjectAttributes[] { }
                    );

                    // A failed Add returns a negative index. That path is skipped without any
                    // message.
                    if (definitionIndex >= 0)
                    {
                        // Re-source the definition geometry from the original file path
                        var filePath = Rhino.FileIO.FileReference.CreateFromFullPath(path);
                        // The definition starts empty at the world origin, and ModifySourceArchive
                        // then fills it from the file as a linked-and-embedded block. The last
                        // argument runs that update quietly.
                        var updateType = Rhino.DocObjects.InstanceDefinitionUpdateType.LinkedAndEmbedded;
                        
                        bool success = doc.InstanceDefinitions.ModifySourceArchive(definitionIndex, filePath, updateType, true);
                        
                        if (success)
                        {
                            loadedBlockNames.Add(blockName);
                        }
                        else
                        {
                            RhinoApp.WriteLine($"Failed to load asset geometry from: {path}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"Exception loading asset: {ex.Message}");
                }
            }

            // If every path failed to load, nothing is placed and the point objects are kept.
            if (loadedBlockNames.Count == 0)
            {
                RhinoApp.WriteLine("No valid assets were loaded.");
                return;
            }

            // The insert loop reads the settings again instead of taking values from
            // GetInsertionPoints. The values match because the loop saved every change it made.
            bool randomScale = Settings.GetBool("InsertRandomScale", true);
            double minScale = Settings.GetDouble("InsertMinScale", 0.85);
            double maxScale = Settings.GetDouble("InsertMaxScale", 1.15);

            // Insert instances at points
            foreach (var point in points)
            {
                // Each point gets a block chosen uniformly from the loaded names. Duplicate names
                // in the list get matching extra weight.
                string chosenBlockName = loadedBlockNames[random.Next(loadedBlockNames.Count)];
                var instanceDef = doc.InstanceDefinitions.Find(chosenBlockName);
                
                if (instanceDef != null)
                {
                    // Get category of the loaded asset
                    string assetPath = assetPaths.Find(p => System.IO.Path.GetFileNameWithoutExtension(p) == chosenBlockName);
                    // The category is the name of the folder that holds the asset file. For
                    // example, ".../Trees/Oak.3dm" gives "Trees". When paths share a file name,
                    // the first matching path decides the category.
                    string assetCategory = "Uncategorized";
                    if (!string.IsNullOrEmpty(assetPath))
                    {
                        assetCategory = new System.IO.DirectoryInfo(System.IO.Path.GetDirectoryName(assetPath)).Name;
                    }

                    // Finds or creates a top-level "Assets" layer and then a category layer under
                    // it. Both lookups run again for every point.
                    int parentAssetsLayerIndex = EnsureLayer(doc, "Assets", -1);
                    int categoryLayerIndex = EnsureLayer(doc, assetCategory, parentAssetsLayerIndex);

                    // Create translation transform
                    var xform = Transform.Translation(point.X, point.Y, point.Z);

                    // Random scaling applies only to the "Trees" category, matched without regard
                    // to case. Other assets are placed at scale 1.
                    if (randomScale && assetCategory.Equals("Trees", StringComparison.OrdinalIgnoreCase))
                    {
                        // The factor is spread uniformly between the minimum and maximum. With
                        // 0.85 and 1.15 and a NextDouble of 0.5, the result is 0.85 + 0.5 × 0.30 =
                        // 1.0.
                        double scaleFactor = minScale + (random.NextDouble() * (maxScale - minScale));
                        // In this product the scale is applied first, about the block's own
                        // origin, and the result is then moved to the point, so the block's base
                        // stays at the point.
                        xform = xform * Transform.Scale(Point3d.Origin, scaleFactor);
                    }

                    var attributes = new Rhino.DocObjects.ObjectAttributes();
                    attributes.LayerIndex = categoryLayerIndex;

                    doc.Objects.AddInstanceObject(instanceDef.Index, xform, attributes);
                    insertedCount++;
                }
            }

            // Delete point objects if requested and valid
            if (insertedCount > 0 && pointIdsToDelete != null && pointIdsToDelete.Count > 0)
            {
                // Counts only the deletions that worked. The final true argument allows deleting
                // objects even when they are locked.
                int deletedPointsCount = 0;
                foreach (var id in pointIdsToDelete)
                {
                    if (doc.Objects.Delete(id, true))
                        deletedPointsCount++;
                }
                RhinoApp.WriteLine($"Successfully deleted {deletedPointsCount} selected points.");
            }

            // Redraws the views so the new instances and removed points appear at once.
            doc.Views.Redraw();
            RhinoApp.WriteLine($"Successfully inserted {insertedCount} asset instances.");
        }

        /// <summary>
        /// Returns the index of a layer with this name, compared without regard to case, under the
        /// given parent. A parent of -1 means top level. If no such layer exists, one is created.
        /// </summary>
        private int EnsureLayer(RhinoDoc doc, string layerName, int parentIndex)
        {
            var layerTable = doc.Layers;
            int foundIndex = -1;

            foreach (var layer in layerTable)
            {
                if (layer.Name.Equals(layerName, StringComparison.OrdinalIgnoreCase))
                {
                    // A top-level request matches only layers without a parent, so a nested layer
                    // with the same name is not mistaken for it.
                    if (parentIndex == -1 && layer.ParentLayerId == Guid.Empty)
                    {
                        foundIndex = layer.Index;
                        break;
                    }
                    else if (parentIndex != -1)
                    {
                        // The parent is looked up by index so its id can be compared with the
                        // candidate layer's ParentLayerId.
                        var parentLayer = layerTable.FindIndex(parentIndex);
                        if (parentLayer != null && layer.ParentLayerId == parentLayer.Id)
                        {
                            foundIndex = layer.Index;
                            break;
                        }
                    }
                }
            }

            if (foundIndex >= 0)
                return foundIndex;

            // The new layer takes the name exactly as passed. If the parent index is not -1 but
            // finds no layer, the new layer is created at top level.
            var newLayer = new Rhino.DocObjects.Layer { Name = layerName };
            if (parentIndex != -1)
            {
                var parentLayer = layerTable.FindIndex(parentIndex);
                if (parentLayer != null)
                {
                    newLayer.ParentLayerId = parentLayer.Id;
                }
            }

            // Returns the index of the added layer from the layer table.
            return layerTable.Add(newLayer);
        }
    }

    /// <summary>
    /// Moves the selected block instances straight up or down so their insertion points sit on the
    /// chosen terrain. Only the Z coordinate changes.
    /// </summary>
    public class DevilFruitLandAssetsCommand : Rhino.Commands.Command
    {
        public DevilFruitLandAssetsCommand()
        {
            Instance = this;
        }

        public static DevilFruitLandAssetsCommand Instance { get; private set; }

        public override string EnglishName => "DevilFruit_LandAssets";

        /// <summary>
        /// Prompts for blocks first and then for terrain. Either prompt can cancel the command, and
        /// it returns Failure when no usable mesh can be built.
        /// </summary>
        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // 1. Pick asset instances
            GetObject go_assets = new GetObject();
            go_assets.SetCommandPrompt("Select assets (blocks) to land on surface");
            go_assets.GeometryFilter = Rhino.DocObjects.ObjectType.InstanceReference;
            // Blocks selected before the command runs are accepted, so the user can skip the first
            // prompt.
            go_assets.EnablePreSelect(true, true);
            go_assets.EnablePostSelect(true);

            var res_assets = go_assets.GetMultiple(1, 0);
            if (res_assets != GetResult.Object)
                return Rhino.Commands.Result.Cancel;

            // References are kept from here on, so clearing the selection during the terrain
            // prompt does not lose the chosen assets.
            var assetRefs = go_assets.Objects();
            if (assetRefs == null || assetRefs.Length == 0)
                return Rhino.Commands.Result.Cancel;

            // 2. Pick surfaces/polysurfaces
            GetObject go_surfaces = new GetObject();
            go_surfaces.SetCommandPrompt("Select terrain surfaces or polysurfaces to land assets onto");
            // Mesh objects are accepted as terrain as well as surfaces and polysurfaces.
            go_surfaces.GeometryFilter = Rhino.DocObjects.ObjectType.Surface | Rhino.DocObjects.ObjectType.PolysrfFilter | Rhino.DocObjects.ObjectType.Mesh;
            go_surfaces.SubObjectSelect = true;
            go_surfaces.EnablePreSelect(false, true);
            // Clears the asset selection before terrain picking, so the assets cannot be mixed
            // into the terrain picks.
            go_surfaces.DeselectAllBeforePostSelect = true;
            go_surfaces.EnablePostSelect(true);

            var res_surfaces = go_surfaces.GetMultiple(1, 0);
            if (res_surfaces != GetResult.Object)
                return Rhino.Commands.Result.Cancel;

            var surfaceRefs = go_surfaces.Objects();
            if (surfaceRefs == null || surfaceRefs.Length == 0)
                return Rhino.Commands.Result.Cancel;

            // 3. Process geometry into Meshes
            var meshes = new List<Mesh>();
            // Breps are collected separately and meshed later, while mesh objects are used
            // directly.
            var breps = new List<Brep>();
            
            foreach (var objRef in surfaceRefs)
            {
                // A reference that gives a mesh is used as it is. Otherwise a picked face is
                // copied on its own, and if there is no face the whole brep is used.
                var mesh = objRef.Mesh();
                if (mesh != null)
                {
                    meshes.Add(mesh);
                }
                else
                {
                    var face = objRef.Face();
                    if (face != null)
                    {
                        var b = face.DuplicateFace(false);
                        if (b != null) breps.Add(b);
                    }
                    else
                    {
                        var b = objRef.Brep();
                        if (b != null) breps.Add(b);
                    }
                }
            }

            if (meshes.Count == 0 && breps.Count == 0)
            {
                RhinoApp.WriteLine("Failed to extract geometry from selected surfaces.");
                return Rhino.Commands.Result.Failure;
            }

            // All the terrain is merged into one mesh, so each ray needs only one intersection
            // test.
            var landingMesh = new Mesh();
            foreach (var m in meshes)
                landingMesh.Append(m);

            foreach (var brep in breps)
            {
                // Breps are turned into meshes with the fast render settings, so hit heights
                // follow the faceted mesh and not the exact surface.
                var m = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
                if (m != null)
                {
                    foreach (var mp in m)
                        landingMesh.Append(mp);
                }
            }

            // Selected objects can still give no mesh. With no vertices there is nothing for the
            // rays to hit, so the command fails.
            if (landingMesh.Vertices.Count == 0)
            {
                RhinoApp.WriteLine("Failed to generate mesh from selected surfaces for landing calculation.");
                return Rhino.Commands.Result.Failure;
            }

            // 4. Cast rays from each asset to find intersection
            int movedCount = 0;

            foreach (var assetRef in assetRefs)
            {
                var instanceObj = assetRef.Object() as Rhino.DocObjects.InstanceObject;
                if (instanceObj == null) continue;

                // Only the insertion point is tested, so the block's own geometry does not affect
                // where it lands.
                Point3d p = instanceObj.InsertionPoint;

                // Bidirectional
                Ray3d rayDown = new Ray3d(p, Vector3d.ZAxis * -1.0);
                // Rays are cast in both directions, so blocks that sit below the terrain are
                // lifted up as well as dropped down.
                Ray3d rayUp = new Ray3d(p, Vector3d.ZAxis);

                // The starting value stands for "no downward hit", so any upward hit can win when
                // nothing lies below.
                double tDown = double.MaxValue;
                bool hitFound = false;
                double bestZ = p.Z;

                // MeshRay returns a negative value when there is no hit. With a unit direction, a
                // hit's parameter equals its distance from the insertion point.
                double resDown = Rhino.Geometry.Intersect.Intersection.MeshRay(landingMesh, rayDown);
                if (resDown >= 0)
                {
                    hitFound = true;
                    tDown = resDown;
                    bestZ = rayDown.PointAt(resDown).Z;
                }

                double resUp = Rhino.Geometry.Intersect.Intersection.MeshRay(landingMesh, rayUp);
                // The upward hit is used only when it is strictly closer. For example, with the
                // insertion point at Z 10, terrain below at 4 (distance 6) and above at 12
                // (distance 2), the block moves up by 2.
                if (resUp >= 0 && resUp < tDown)
                {
                    hitFound = true;
                    bestZ = rayUp.PointAt(resUp).Z;
                }

                if (hitFound)
                {
                    double zDiff = bestZ - p.Z;
                    // Moves smaller than zero tolerance are skipped, so blocks already on the
                    // terrain are not replaced or counted.
                    if (Math.Abs(zDiff) > RhinoMath.ZeroTolerance)
                    {
                        var xform = Transform.Translation(0.0, 0.0, zDiff);
                        // Passing true replaces the original object. A result of Guid.Empty means
                        // the transform failed, and that block is not counted.
                        var newId = doc.Objects.Transform(instanceObj.Id, xform, true);
                        if (newId != Guid.Empty)
                        {
                            movedCount++;
                        }
                    }
                }
            }

            // Redraws once after all blocks have moved and then reports how many actually moved.
            doc.Views.Redraw();
            RhinoApp.WriteLine($"Successfully landed {movedCount} assets.");
            return Rhino.Commands.Result.Success;
        }
    }
}
