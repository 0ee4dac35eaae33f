/*
 * Toggles continuous billboarding: while it is on, block instances on Assets layers in one
 * document are turned about Z to face the active camera in plan, using the same math as the
 * one-shot face-camera command. The command flips BillboardManager, whose static fields hold the
 * state for the whole session. Each RhinoView.Modified marks a pending change and hooks
 * RhinoApp.Idle once; the idle handler unhooks itself and runs a single update, so a drag or zoom
 * that raises many view events leads to one reorientation after input settles.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.FileIO;

namespace DevilFruit
{
    public class DevilFruitAssetsToFaceCameraCommand : Command
    {
        public DevilFruitAssetsToFaceCameraCommand()
        {
            Instance = this;
        }

        public static DevilFruitAssetsToFaceCameraCommand Instance { get; private set; }

        public override string EnglishName => "DevilFruit_AssetsToFaceCamera";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!BillboardManager.IsEnabled)
            {
                BillboardManager.Enable(doc);
                RhinoApp.WriteLine("Asset billboarding enabled. Assets will update to face the camera when view changes finish.");
            }
            else
            {
                BillboardManager.Disable();
                RhinoApp.WriteLine("Asset billboarding disabled.");
            }

            return Result.Success;
        }
    }

    public static class BillboardManager
    {
        /// <summary>
        /// _isEnabled says the Modified handler is attached; _isProcessing is true only during an
        /// update; _viewChanged records that a view event arrived since the last idle update.
        /// </summary>
        private static bool _isEnabled = false;
        private static bool _isProcessing = false;
        /// <summary>
        /// The document that all updates act on, set by the first Enable; later Enable calls do not
        /// replace it.
        /// </summary>
        private static RhinoDoc _trackedDoc;
        private static bool _viewChanged = false;

        public static bool IsEnabled => _isEnabled;

        public static void Enable(RhinoDoc doc)
        {
            // Already on: only refreshes orientations, reading the given document's active view
            // while still transforming objects in the tracked document.
            if (_isEnabled)
            {
                UpdateAssetOrientations(doc.Views.ActiveView);
                return;
            }

            _trackedDoc = doc;
            RhinoView.Modified += OnViewModified;
            _isEnabled = true;

            // Do an immediate update
            UpdateAssetOrientations(doc.Views.ActiveView);
        }

        public static void Disable()
        {
            if (!_isEnabled) return;

            RhinoView.Modified -= OnViewModified;
            // Also drops a pending idle hook, so no update runs after disabling.
            RhinoApp.Idle -= OnRhinoAppIdle;
            _trackedDoc = null;
            _isEnabled = false;
        }

        private static void OnViewModified(object sender, ViewEventArgs e)
        {
            // Events raised while an update is transforming objects are ignored, so an update does
            // not schedule another one for itself.
            if (!_isEnabled || _isProcessing) return;

            if (e.View == null) return;

            _viewChanged = true;

            // Remove any existing handler and attach to the next idle time
            RhinoApp.Idle -= OnRhinoAppIdle;
            // Removing first keeps at most one Idle subscription, however many view events arrive
            // before idle.
            RhinoApp.Idle += OnRhinoAppIdle;
        }

        private static void OnRhinoAppIdle(object sender, EventArgs e)
        {
            // Unsubscribe immediately
            RhinoApp.Idle -= OnRhinoAppIdle;

            // The handler has already unhooked itself, so returning here leaves nothing scheduled.
            if (!_isEnabled) return;

            // A view change was detected, and we are in idle mode (meaning input like VSP/Mouse is finished)
            if (_viewChanged && _trackedDoc != null && _trackedDoc.Views.ActiveView != null)
            {
                _viewChanged = false;
                // Uses the tracked document's current active view, which can differ from the view
                // that raised the event.
                UpdateAssetOrientations(_trackedDoc.Views.ActiveView);
            }
        }

        private static void UpdateAssetOrientations(RhinoView view)
        {
            if (view == null || _trackedDoc == null) return;

            try
            {
                // Set inside try so the finally clears it even when a transform throws or the
                // method returns early with no assets.
                _isProcessing = true;

                Point3d cameraLocation = view.ActiveViewport.CameraLocation;
                Point3d cameraPositionXY = new Point3d(cameraLocation.X, cameraLocation.Y, 0);

                // Collect instances on 'Assets' layers
                List<InstanceObject> assetInstances = new List<InstanceObject>();
                ObjectEnumeratorSettings settings = new ObjectEnumeratorSettings
                {
                    ObjectTypeFilter = ObjectType.InstanceReference,
                    NormalObjects = true,
                    LockedObjects = true,
                    HiddenObjects = false
                };

                // Instances are gathered first and transformed afterwards, so the object
                // enumeration finishes before any object is replaced.
                foreach (RhinoObject obj in _trackedDoc.Objects.GetObjectList(settings))
                {
                    InstanceObject instance = obj as InstanceObject;
                    if (instance == null) continue;

                    Layer layer = _trackedDoc.Layers[instance.Attributes.LayerIndex];
                    if (IsAssetLayer(layer, _trackedDoc))
                    {
                        assetInstances.Add(instance);
                    }
                }

                if (assetInstances.Count == 0) return;

                bool changed = false;
                foreach (InstanceObject instance in assetInstances)
                {
                    // Position, front and angle are worked out as in the one-shot command:
                    // translation column as pivot, negated local Y as front, angle about +Z.
                    Transform transform = instance.InstanceXform;

                    // Get current asset center in XY plane
                    Point3d assetCenter = new Point3d(transform.M03, transform.M13, transform.M23);
                    Point3d assetCenterXY = new Point3d(assetCenter.X, assetCenter.Y, 0);

                    // Vector from asset center to camera in XY
                    Vector3d toCameraVector = cameraPositionXY - assetCenterXY;
                    if (toCameraVector.Length < 1e-6) continue;
                    toCameraVector.Unitize();

                    // Vector where the asset is currently facing (negative local Y axis)
                    Vector3d currentFacingVector = -new Vector3d(transform.M01, transform.M11, transform.M21);
                    Vector3d currentFacingVectorXY = new Vector3d(currentFacingVector.X, currentFacingVector.Y, 0);
                    if (currentFacingVectorXY.Length < 1e-6) continue;
                    currentFacingVectorXY.Unitize();

                    // Calculate angle between current facing vector and camera vector in the XY plane
                    double angle = Vector3d.VectorAngle(currentFacingVectorXY, toCameraVector, Vector3d.ZAxis);

                    // An asset already facing the camera gives an angle near 0 or 2π and is not
                    // transformed, so repeated idle updates leave unmoved assets untouched.
                    if (Math.Abs(angle) > 0.001 && Math.Abs(angle - (2.0 * Math.PI)) > 0.001)
                    {
                        // Create rotation transform around Z axis passing through asset center
                        Transform rotation = Transform.Rotation(angle, Vector3d.ZAxis, assetCenter);
                        _trackedDoc.Objects.Transform(instance.Id, rotation, true);
                        changed = true;
                    }
                }

                if (changed) _trackedDoc.Views.Redraw();
            }
            finally
            {
                _isProcessing = false;
            }
        }

        /// <summary>
        /// Same rule as the one-shot command: the layer or any ancestor named Assets, ignoring
        /// case; a parent id that no longer resolves ends the search with false.
        /// </summary>
        private static bool IsAssetLayer(Layer layer, RhinoDoc doc)
        {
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
