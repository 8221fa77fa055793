using System.Numerics;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;


namespace Telrabex.SharpEngine.Common
{
    /// <summary>
    /// EventSourceDragEventArgs is used for event arguments of events that are raised with <see cref="InputEventsSource"/> when the InputEventsSource is configured for dragging (<see cref="InputEventsSource.IsDraggingEnabled"/> = true).
    /// This is used to detect mouse dragging over 3D scene that is rendered with the SceneView or other implementations of Engine interfaces.
    /// Note that if dragging started and the left mouse button is still pressed and mouse is moving back to the previous position then the dragging is stopped and the DragEnded event is raised.
    /// </summary>
    /// <seealso cref="Telrabex.SharpEngine.Common.EventSourceEventArgs" />
    public class EventSourceDragEventArgs : EventSourceHitEventArgs
    {
        private ModelNode? _surfaceModelNode;
        private int _surfacePlaneIndex;

        private Vector2 _startDragPosition;
        private Vector3 _startSurfaceHitPoint;
        private Vector3 _currentSurfaceHitPoint;

        /// <summary>
        /// Gets the ModelNode that was hit when dragging started. This can be used to wait for dragging until some object in the scene is hit (like 3D text building block). 
        /// </summary>
        public ModelNode? SurfaceModelNode
        {
            get => _surfaceModelNode;
            private set => _surfaceModelNode = value;
        }

        /// <summary>
        /// Gets the index of the hit plane (if CoordinateSystemAwarePlane3D was hit).
        /// </summary>
        public int SurfacePlaneIndex
        {
            get => _surfacePlaneIndex;
            private set => _surfacePlaneIndex = value;
        }


        /// <summary>
        /// Gets the pointer position when dragging was stared.
        /// </summary>
        public Vector2 StartDragPosition 
        { 
            get => _startDragPosition;
            private set => _startDragPosition = value;
        }

        /// <summary>
        /// Gets the position on the surface when dragging was stared.
        /// </summary>
        public Vector3 StartSurfaceHitPoint 
        {
            get => _startSurfaceHitPoint;
            private set => _startSurfaceHitPoint = value;
        }

        /// <summary>
        /// Gets the current position on the surface (same as RayHitPosition but a bit more descriptive name)
        /// </summary>
        public Vector3 CurrentSurfaceHitPoint 
        {
            get => _currentSurfaceHitPoint;
            private set => _currentSurfaceHitPoint = value;
        }

        /// <summary>
        /// Gets the drag pointer position difference between StartDragPosition and PointerPosition (same as <see cref="EventSourceEventArgs.PointerPosition"/>).
        /// </summary>
        public Vector2 PositionDiff => PointerPosition - StartDragPosition;
        
        /// <summary>
        /// Gets the drag surface hit point position difference between StartSurfaceHitPoint and CurrentSurfaceHitPoint (same as RayHitPosition).
        /// </summary>
        public Vector3 SurfaceHitPointDiff => CurrentSurfaceHitPoint - StartSurfaceHitPoint;


        /// <summary>
        /// Returns a new EventSourceDragEventArgs.
        /// </summary>
        /// <param name="hitEventSource">The hit event source instance.</param>
        /// <param name="rayHitResult">The <see cref="RayHitTestResult"/> instance with hit ModelNode and hit info (HitPosition only).</param>
        /// <param name="surfaceModelNode">The ModelNode that was hit when dragging was started.</param>
        /// <param name="surfacePlaneIndex">The plane index that was hit when dragging was started (if CoordinateSystemAwarePlane3D was hit).</param>
        /// <param name="currentPointerPosition">Current pointer position.</param>
        /// <param name="pressedButtons">Set of <see cref="PointerButtons" /> that are pressed.</param>
        /// <param name="startDragPointerPosition">The point pointer position where dragging was started.</param>
        /// <param name="startSurfaceHitPoint">The surface hit point position where dragging was started.</param>
        public EventSourceDragEventArgs(InputEventsSource hitEventSource, RayHitTestResult rayHitResult, ModelNode surfaceModelNode, int surfacePlaneIndex, Vector2 currentPointerPosition, PointerButtons pressedButtons, Vector2 startDragPointerPosition, Vector3 startSurfaceHitPoint)
            : base(hitEventSource, rayHitResult, currentPointerPosition, pressedButtons)
        {
            SurfaceModelNode = surfaceModelNode;
            SurfacePlaneIndex = surfacePlaneIndex;
            StartDragPosition = startDragPointerPosition;
            StartSurfaceHitPoint = startSurfaceHitPoint;
            CurrentSurfaceHitPoint = rayHitResult.HitPosition;
        }


        internal void UpdateDragState(InputEventsSource eventSource, RayHitTestResult hitResult, ModelNode? surfaceModelNode, int surfacePlaneIndex, Vector2 currentPointerPosition, PointerButtons pressedButtons, Vector2 startDragPointerPosition, Vector3 startSurfaceHitPoint)
        {
            SurfaceModelNode = surfaceModelNode;
            SurfacePlaneIndex = surfacePlaneIndex;
            StartDragPosition = startDragPointerPosition;
            StartSurfaceHitPoint = startSurfaceHitPoint;
            CurrentSurfaceHitPoint = hitResult.HitPosition;

            UpdateHitResult(eventSource, hitResult, currentPointerPosition, pressedButtons);
        }
    }
}
