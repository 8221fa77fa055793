using System;

namespace Telrabex.SharpEngine.Common
{
    /// <summary>
    /// DeviceLostEventArgs contains information for the DeviceLost event.
    /// </summary>
    public class DeviceLostEventArgs : EventArgs
    {
        private readonly string _errorMessage;

        /// <summary>
        /// Gets an error message that provides details of the device loss.
        /// </summary>
        public string ErrorMessage => _errorMessage;


        /// <summary>
        /// Returns a new DeviceLostEventArgs.
        /// </summary>
        /// <param name="errorMessage">device loss reason</param>
        public DeviceLostEventArgs(string errorMessage)
        {
            _errorMessage = errorMessage;
        }
    }
}
