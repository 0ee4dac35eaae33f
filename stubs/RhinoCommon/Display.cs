// Stand-in for RhinoCommon's display (part of the Rhino host stand-in): one view with a camera;
// nothing is rendered.
using System;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum PointStyle { Simple, RoundSimple }

    public class ViewEventArgs : EventArgs
    {
        public ViewEventArgs(RhinoView view) => View = view;

        public RhinoView View { get; }
    }

    public class RhinoView
    {
        public RhinoView() => ActiveViewport = new RhinoViewport(this);

        public static event EventHandler<ViewEventArgs> Modified;

        public RhinoViewport ActiveViewport { get; }

        internal void OnModified() => Modified?.Invoke(this, new ViewEventArgs(this));

        /// <summary>
        /// Always null in this stub, where RhinoCommon returns the view rendered at the given size.
        /// </summary>
        public System.Drawing.Bitmap CaptureToBitmap(System.Drawing.Size size) => null;
    }

    public class RhinoViewport
    {
        private readonly RhinoView _view;

        internal RhinoViewport(RhinoView view) => _view = view;

        public Point3d CameraLocation { get; private set; } = new Point3d(0, -100, 50);

        /// <summary>Moves the camera; the view reports itself modified.</summary>
        public void SetCameraLocation(Point3d cameraLocation, bool updateTargetLocation)
        {
            // updateTargetLocation is ignored because the stub keeps no camera target.
            CameraLocation = cameraLocation;
            _view.OnModified();
        }
    }

    public class DisplayPipeline
    {
        public void DrawPoint(Point3d point, PointStyle style, int radius, System.Drawing.Color color)
        {
        }

        public void DrawInstanceDefinition(InstanceDefinition instanceDefinition, Transform xform)
        {
        }
    }
}
