/*
 * Rhino command that moves block instances across terrain. It first merges the chosen meshes,
 * surfaces or single faces into one mesh. Then, in a loop, it asks for blocks, a from point and a
 * to point, both held on that mesh. Each instance moves by the XY offset between the two picks,
 * and its new Z comes from a downward ray at its new XY position hitting the merged mesh. A
 * preview draws ghost blocks while the pointer moves; after the pick the moves are applied to the
 * document. Enter at the block prompt ends the loop and prints the total.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using System;
using System.Collections.Generic;

namespace DevilFruit
{
    public class DevilFruitSlideAssetsCommand : Command
    {
        public DevilFruitSlideAssetsCommand()
        {
            Instance = this;
        }

        public static DevilFruitSlideAssetsCommand Instance { get; private set; }

        public override string EnglishName => "DevilFruit_SlideAssets";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // 1. Pick Terrain/Surface Mesh Constraints
            Rhino.Input.Custom.GetObject goTerrain = new Rhino.Input.Custom.GetObject();
            goTerrain.SetCommandPrompt("Select terrain surfaces or polysurfaces to slide along");
            // PolysrfFilter, together with SubObjectSelect, lets single faces of a polysurface be
            // picked on their own; those faces are handled in the loop below.
            goTerrain.GeometryFilter = ObjectType.Mesh | ObjectType.Surface | ObjectType.PolysrfFilter;
            goTerrain.SubObjectSelect = true;
            goTerrain.EnablePreSelect(true, true);
            // Keeps any objects that were preselected when more are added by picking.
            goTerrain.DeselectAllBeforePostSelect = false;
            goTerrain.EnablePostSelect(true);

            // At least one object is required, and 0 sets no upper limit on the count.
            GetResult terrainRes = goTerrain.GetMultiple(1, 0);
            if (terrainRes != GetResult.Object)
                return Result.Cancel;

            ObjRef[] terrainRefs = goTerrain.Objects();
            if (terrainRefs == null || terrainRefs.Length == 0)
                return Result.Cancel;

            // Build a unified composite Mesh constraint
            List<Mesh> tMeshes = new List<Mesh>();
            List<Brep> tBreps = new List<Brep>();

            foreach (ObjRef oRef in terrainRefs)
            {
                // Meshes are tested first, then a picked face, then the whole Brep. Because the
                // face is checked before the Brep, a subobject pick adds only that face and not
                // its whole polysurface.
                Mesh m = oRef.Mesh();
                if (m != null)
                {
                    tMeshes.Add(m);
                }
                else
                {
                    BrepFace face = oRef.Face();
                    if (face != null)
                    {
                        // Copies the face out as a standalone single-face Brep so it can be meshed
                        // alone.
                        Brep fBrep = face.DuplicateFace(false);
                        if (fBrep != null)
                            tBreps.Add(fBrep);
                    }
                    else
                    {
                        Brep brep = oRef.Brep();
                        if (brep != null)
                            tBreps.Add(brep);
                    }
                }
            }

            Mesh targetMesh = new Mesh();
            foreach (Mesh m in tMeshes)
            {
                targetMesh.Append(m);
            }
            foreach (Brep b in tBreps)
            {
                // The Breps are meshed with fast render parameters, so the Z heights found later
                // come from this coarse mesh and not from the exact surface.
                Mesh[] meshes = Mesh.CreateFromBrep(b, MeshingParameters.FastRenderMesh);
                if (meshes != null)
                {
                    foreach (Mesh m in meshes)
                        targetMesh.Append(m);
                }
            }

            // No vertices means nothing could be meshed, for example when every CreateFromBrep
            // call returned null.
            if (targetMesh.Vertices.Count == 0)
            {
                RhinoApp.WriteLine("Failed to generate mesh constraint from selected surfaces.");
                return Result.Failure;
            }

            // Deselect the terrain so it doesn't stay highlighted
            foreach(ObjRef oRef in terrainRefs)
            {
                if (oRef.Object() != null) oRef.Object().Select(false);
            }
            doc.Views.Redraw();

            // 2. Loop over Assets and slide them one at a time
            int totalAssetsSlid = 0;
            // Each pass slides one selection. The loop ends on Enter at the block prompt, on a
            // cancelled block pick, or on a cancelled point pick; moves from earlier passes stay
            // applied.
            while (true)
            {
                // Pick Assets (Blocks)
                Rhino.Input.Custom.GetObject goAssets = new Rhino.Input.Custom.GetObject();
                goAssets.SetCommandPrompt("Select assets (blocks) to slide (Press Enter to finish)");
                goAssets.GeometryFilter = ObjectType.InstanceReference;
                goAssets.EnablePreSelect(true, true);
                goAssets.EnablePostSelect(true);
                goAssets.AcceptNothing(true); // Allows Enter to end the slide loop

                GetResult assetRes = goAssets.GetMultiple(1, 0);
                // Any result other than an object ends the loop, including Cancel; the Nothing
                // test is already covered by the second condition.
                if (assetRes == GetResult.Nothing || assetRes != GetResult.Object)
                    break; // User pressed Enter to finish the loop

                ObjRef[] assetRefs = goAssets.Objects();
                if (assetRefs == null || assetRefs.Length == 0)
                    continue;

                // Collect selected instances
                List<Guid> selectedAssetIds = new List<Guid>();
                // The transforms and insertion points are saved before anything moves, so each
                // preview frame starts from the original positions instead of adding to the last
                // frame.
                Dictionary<Guid, Transform> initialXforms = new Dictionary<Guid, Transform>();
                Dictionary<Guid, Point3d> initialPoints = new Dictionary<Guid, Point3d>();
                Dictionary<Guid, InstanceDefinition> definitionsToDraw = new Dictionary<Guid, InstanceDefinition>();

                foreach (ObjRef oRef in assetRefs)
                {
                    InstanceObject instance = oRef.Object() as InstanceObject;
                    if (instance != null)
                    {
                        selectedAssetIds.Add(instance.Id);
                        initialXforms.Add(instance.Id, instance.InstanceXform);
                        initialPoints.Add(instance.Id, instance.InsertionPoint);
                        definitionsToDraw.Add(instance.Id, instance.InstanceDefinition);
                    }
                }

                if (selectedAssetIds.Count == 0)
                    continue; // Allow selecting new assets if current choice was invalid

                // 3. Interactive Pick 1: X, Y Base Point on Terrain
                Rhino.Input.Custom.GetPoint gpBase = new Rhino.Input.Custom.GetPoint();
                gpBase.SetCommandPrompt("Point to slide from");
                // The false argument keeps the picked point on the mesh; points off the terrain
                // are not accepted.
                gpBase.Constrain(targetMesh, false);

                if (gpBase.Get() != GetResult.Point)
                    break;

                Point3d basePt = gpBase.Point();

                // 4. Target Point (Ghosted Draw)
                Dictionary<Guid, Vector3d> finalTranslationDeltas = new Dictionary<Guid, Vector3d>();

                Rhino.Input.Custom.GetPoint gpTarget = new Rhino.Input.Custom.GetPoint();
                gpTarget.SetCommandPrompt("Point to slide to");
                gpTarget.Constrain(targetMesh, false);
                gpTarget.DrawLineFromPoint(basePt, true);

                // The preview both draws the ghosted blocks and records each instance's delta; the
                // deltas are taken again at the picked point before step 5 applies them.
                gpTarget.DynamicDraw += (sender, e) =>
                {
                    Point3d currentPt = e.CurrentPoint;
                    // Only the XY offset is used, and the Z of the pick is dropped. For example,
                    // base (0,0,5) and pointer (10,3,8) give the offset (10,3,0).
                    Vector3d xyDelta = new Vector3d(currentPt.X - basePt.X, currentPt.Y - basePt.Y, 0);

                    foreach (Guid id in selectedAssetIds)
                    {
                        Point3d instancePt = initialPoints[id];
                        Point3d translatedXYP = instancePt + xyDelta;

                        // Project down Z onto the composite target mesh constraint
                        Ray3d ray = new Ray3d(translatedXYP + new Vector3d(0, 0, 100000.0), Vector3d.ZAxis * -1.0);
                        double t = Rhino.Geometry.Intersect.Intersection.MeshRay(targetMesh, ray);
                        
                        double finalZ = instancePt.Z;
                        // A negative t means the ray missed the mesh, and the instance then keeps
                        // its original Z.
                        if (t >= 0)
                        {
                            finalZ = ray.PointAt(t).Z;
                        }

                        Vector3d totalDelta = new Vector3d(xyDelta.X, xyDelta.Y, finalZ - instancePt.Z);
                        finalTranslationDeltas[id] = totalDelta;

                        Transform translation = Transform.Translation(totalDelta);
                        // The translation is applied after the saved instance transform, so the
                        // ghost keeps its rotation and scale and only moves.
                        Transform ghostXform = translation * initialXforms[id];
                        e.Display.DrawInstanceDefinition(definitionsToDraw[id], ghostXform);
                    }
                };

                // Cancelling here ends the whole command loop, not only this pass.
                if (gpTarget.Get() != GetResult.Point)
                    break;

                // Typed coordinates raise no preview frame there, so the picked point's deltas are
                // computed here the same way.
                Point3d targetPt = gpTarget.Point();
                Vector3d targetXYDelta = new Vector3d(targetPt.X - basePt.X, targetPt.Y - basePt.Y, 0);
                foreach (Guid id in selectedAssetIds)
                {
                    Point3d instancePt = initialPoints[id];
                    Ray3d ray = new Ray3d(instancePt + targetXYDelta + new Vector3d(0, 0, 100000.0), Vector3d.ZAxis * -1.0);
                    double t = Rhino.Geometry.Intersect.Intersection.MeshRay(targetMesh, ray);
                    // A miss gives a Z shift of 0, which matches the preview's rule of keeping the
                    // original height.
                    finalTranslationDeltas[id] = new Vector3d(targetXYDelta.X, targetXYDelta.Y, t >= 0 ? ray.PointAt(t).Z - instancePt.Z : 0);
                }

                // 5. Apply sliding transforms to all selected objects
                int assetsSlidInThisPass = 0;
                foreach (Guid id in selectedAssetIds)
                {
                    // Every id has its delta to the picked point.
                    if (finalTranslationDeltas.ContainsKey(id))
                    {
                        Vector3d delta = finalTranslationDeltas[id];
                        // A zero-length delta, such as picking the same point twice, is skipped
                        // and is not counted as a slide.
                        if (delta.Length > RhinoMath.ZeroTolerance)
                        {
                            Transform xform = Transform.Translation(delta);
                            // The object is counted only when the document transform returns a
                            // non-empty id.
                            if (doc.Objects.Transform(id, xform, true) != Guid.Empty)
                            {
                                assetsSlidInThisPass++;
                            }
                        }
                    }
                }

                totalAssetsSlid += assetsSlidInThisPass;
                doc.Views.Redraw();

                // Deselect current selection before looping
                foreach (Guid id in selectedAssetIds)
                {
                    // Ids no longer found in the object table are skipped.
                    RhinoObject rObj = doc.Objects.FindId(id);
                    if (rObj != null)
                        rObj.Select(false);
                }
            }

            // The message depends on whether anything moved across all passes.
            if (totalAssetsSlid > 0)
                RhinoApp.WriteLine($"Successfully slid a total of {totalAssetsSlid} assets.");
            else
                RhinoApp.WriteLine("Finished sliding assets.");

            return Result.Success;
        }
    }
}
