/*
 * Rhino command that turns each visible block instance on an Assets layer, or on a layer nested
 * under one, about the world Z axis so it faces the active view's camera in plan. It acts once per
 * call and does not follow later view changes. Camera and asset positions are flattened to Z=0, so
 * only the heading changes, never the tilt.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.FileIO;

namespace DevilFruit
{
    public class DevilFruitAssetsFaceCameraOnceCommand : Command
    {
        public DevilFruitAssetsFaceCameraOnceCommand()
        {
            Instance = this;
        }

        public static DevilFruitAssetsFaceCameraOnceCommand Instance { get; private set; }

        public override string EnglishName => "DevilFruit_AssetsFaceCameraOnce";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var view = doc.Views.ActiveView;
            if (view == null) return Result.Failure;

            UpdateAssetOrientations(doc, view);

            RhinoApp.WriteLine("Assets oriented to face the camera once.");
            return Result.Success;
        }

        private void UpdateAssetOrientations(RhinoDoc doc, RhinoView view)
        {
            Point3d cameraLocation = view.ActiveViewport.CameraLocation;
            Point3d cameraPositionXY = new Point3d(cameraLocation.X, cameraLocation.Y, 0);

            ObjectEnumeratorSettings settings = new ObjectEnumeratorSettings
            {
                ObjectTypeFilter = ObjectType.InstanceReference,
                NormalObjects = true,
                LockedObjects = true,
                HiddenObjects = false
            };

            bool changed = false;
            foreach (RhinoObject obj in doc.Objects.GetObjectList(settings))
            {
                InstanceObject instance = obj as InstanceObject;
                if (instance == null) continue;

                Layer layer = doc.Layers[instance.Attributes.LayerIndex];
                if (!IsAssetLayer(layer, doc)) continue;

                Transform transform = instance.InstanceXform;
                // The translation column of the instance transform serves as the asset's position
                // and as the pivot of the rotation.
                Point3d assetCenter = new Point3d(transform.M03, transform.M13, transform.M23);
                Point3d assetCenterXY = new Point3d(assetCenter.X, assetCenter.Y, 0);
                Vector3d toCameraVector = cameraPositionXY - assetCenterXY;
                // Skipped when the camera is straight above or below the asset, where no plan
                // direction exists.
                if (toCameraVector.Length < 1e-6) continue;
                toCameraVector.Unitize();

                // An asset's front is its local negative Y axis, the transform's second column
                // negated; if that axis points straight up or down it has no plan direction and
                // the asset is skipped.
                Vector3d currentFacingVector = -new Vector3d(transform.M01, transform.M11, transform.M21);
                Vector3d currentFacingVectorXY = new Vector3d(currentFacingVector.X, currentFacingVector.Y, 0);
                if (currentFacingVectorXY.Length < 1e-6) continue;
                currentFacingVectorXY.Unitize();

                // Angle is measured about +Z from the current front to the camera direction.
                // Example: an identity transform faces (0,-1,0); a camera due +X gives (1,0,0) and
                // an angle of π/2, and rotating by π/2 about Z turns (0,-1) into (1,0). Results
                // within 0.001 of 0 or 2π are left alone.
                double angle = Vector3d.VectorAngle(currentFacingVectorXY, toCameraVector, Vector3d.ZAxis);
                if (Math.Abs(angle) > 0.001 && Math.Abs(angle - (2.0 * Math.PI)) > 0.001)
                {
                    Transform rotation = Transform.Rotation(angle, Vector3d.ZAxis, assetCenter);
                    // Passing true replaces the original instance with the transformed one.
                    doc.Objects.Transform(instance.Id, rotation, true);
                    changed = true;
                }
            }

            if (changed)
            {
                doc.Views.Redraw();
            }
        }

        private bool IsAssetLayer(Layer layer, RhinoDoc doc)
        {
            // Matches by name, ignoring case, on the layer itself or any ancestor; the walk ends
            // at a root layer or at a parent id that no longer resolves.
            if (layer.Name.Equals("Assets", StringComparison.OrdinalIgnoreCase))
                return true;

            Layer curr = layer;
            while (curr.ParentLayerId != Guid.Empty)
            {
                curr = doc.Layers.FindId(curr.ParentLayerId);
                if (curr != null && curr.Name.Equals("Assets", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (curr == null) break;
            }
            return false;
        }
    }
}
