using System;

namespace Telrabex.SharpEngine.Utilities;

public abstract partial class CameraController
{
    /// <summary>
    /// Defines the smoothing behavior.
    /// </summary>
    public enum CameraSmoothingPresets
    {
        /// <summary>
        /// No smoothing is used.
        /// </summary>
        Disabled = 0,

        /// <summary>
        /// Slow smoothing
        /// </summary>
        Slow = 1,

        /// <summary>
        /// Normal speed smoothing
        /// </summary>
        Normal = 2,

        /// <summary>
        /// Fast smoothing
        /// </summary>
        Fast = 3
    }

    private struct PointerSample
    {
        public readonly DateTime Timestamp;
        public readonly float YawAccumulated;
        public readonly float PitchAccumulated;

        public PointerSample(DateTime timestamp, float yawAccumulated, float pitchAccumulated)
        {
            Timestamp = timestamp;
            YawAccumulated = yawAccumulated;
            PitchAccumulated = pitchAccumulated;
        }
    }
}
