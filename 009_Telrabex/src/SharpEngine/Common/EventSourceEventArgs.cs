using System.Numerics;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Common
{
    /// <summary>
    /// EventSourceEventArgs is used for event arguments of events that are raised with <see cref="InputEventsSource"/> (like SceneViewBase.PointerMoved).
    /// </summary>
    public class EventSourceEventArgs : PointerStateEventArgs
    {
        private InputEventsSource _eventSource;

        /// <summary>
        /// Gets the event source
        /// </summary>
        public InputEventsSource EventSource { get => _eventSource; private set => _eventSource = value; }

        /// <summary>
        /// Returns a new EventSourceEventArgs.
        /// </summary>
        /// <param name="eventSource">The event source instance.</param>
        /// <param name="pointerPosition">The pointer position (x and y) in pixel coordinates.</param>
        /// <param name="pressedButtons">Set of <see cref="PointerButtons"/> that are pressed.</param>
        public EventSourceEventArgs(InputEventsSource eventSource, Vector2 pointerPosition, PointerButtons pressedButtons)
            : base(pointerPosition, pressedButtons)
        {
            EventSource = eventSource;
        }

        internal void UpdateEventSource(InputEventsSource eventSource, Vector2 pointerPosition, PointerButtons pressedButtons)
        {
            EventSource = eventSource;
            RefreshPointerData(pointerPosition, pressedButtons);
        }
    }
}
