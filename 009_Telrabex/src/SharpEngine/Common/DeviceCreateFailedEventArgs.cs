using System;

namespace Telrabex.SharpEngine.Common
{
    /// <summary>
    /// A DeviceCreateFailedEventArgs which is used as argument in Engine DeviceCreateFailed event.
    /// </summary>
    public class DeviceCreateFailedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets a <see cref="Exception"/> that show the reason for device creation failure.
        /// </summary>
        public readonly Exception Exception;

        private bool _isHandled;

        /// <summary>
        /// Gets or sets a boolean value indicating whether the DeviceCreateFailed event is handled and no further handling of error is needed.
        /// If the DeviceCreateFailed event is not handled in the Engine will throw an exception.
        /// </summary>
        public bool IsHandled
        {
            get { return _isHandled; }
            set { _isHandled = value; }
        }


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="exception"></param>
        public DeviceCreateFailedEventArgs(Exception exception)
        {
            Exception = exception;
        }
    }
}
