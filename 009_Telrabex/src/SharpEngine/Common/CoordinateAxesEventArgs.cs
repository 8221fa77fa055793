using System;

namespace Telrabex.SharpEngine.Common
{
    /// <summary>
    /// CoordinateAxesEventArgs contains information about <see cref="CoordinateAxes"/> that is changed.
    /// </summary>
    public class CoordinateAxesEventArgs : EventArgs
    {
        private readonly CoordinateAxes _axes;

        /// <summary>
        /// Gets a CoordinateAxes instance that triggered the event.
        /// </summary>
        public CoordinateAxes Axes => _axes;

        /// <summary>
        /// Returns a new CoordinateAxesEventArgs
        /// </summary>
        /// <param name="axes">CoordinateAxes instance that triggered the change</param>
        public CoordinateAxesEventArgs(CoordinateAxes axes)
        {
            _axes = axes;
        }
    }
}
