/*
 * Holds the engine's fixed English log and exception texts as constants in static classes. Some
 * are bare prefixes that need a detail appended after them. Others are composite format strings
 * that are filled through EngineStringResources.GetString.
 */
namespace Telrabex.SharpEngine
{
    /// <summary>
    /// Log and exception messages of the Vulkan device.
    /// </summary>
    internal static class Texts
    {
        public const string EXCEPTION_NoPhysicalDevice = "No Vulkan physical device was found.";
        /// <summary>
        /// Ends with a colon and space so the surface detail can be appended directly after it.
        /// </summary>
        public const string EXCEPTION_SurfaceProviderReturnedInvalidSurface = "The surface provider returned an invalid surface: ";
        public const string EXCEPTION_VulkanDeviceInitializeFailed = "Initializing the Vulkan device failed: ";
        /// <summary>
        /// Like the device text above, a prefix whose failure detail is appended after the trailing
        /// colon.
        /// </summary>
        public const string EXCEPTION_VulkanInstanceInitializeFailed = "Initializing the Vulkan instance failed: ";
        /// <summary>
        /// Starts with a space because it is appended after another message rather than used alone,
        /// and ends with a separator for the validation text.
        /// </summary>
        public const string EXCEPTION_VulkanInstanceInitializeFailedWithValidationMessage = " Last Vulkan validation message: ";
        public const string GpuWidthNullVulkanDeviceErrorMessage = "The Vulkan device of the GPU device is null.";
        public const string GpuWidthNullVulkanPhysicalDeviceErrorMessage = "The Vulkan physical device of the GPU device is null.";
        public const string LogAddingVulkanDeviceButAlreadyHaveVulkanInstanceWithUsedVkLayerDebugReportFlag = "Adding a Vulkan device but the existing Vulkan instance was created with a different debug report flag.";
        /// <summary>
        /// A prefix: the missing extension names are appended after the trailing colon.
        /// </summary>
        public const string LogAddingVulkanDeviceButAlreadyHaveVulkanInstanceWithoutRequiredExtensions = "Adding a Vulkan device but the existing Vulkan instance was created without the required extensions: ";
        public const string LogAddingVulkanDeviceButAlreadyHaveVulkanInstanceWithoutStandardValidation = "Adding a Vulkan device but the existing Vulkan instance was created without standard validation.";
        public const string LogAddingVulkanDeviceButAlreadyHaveVulkanInstanceWithoutSurface = "Adding a Vulkan device but the existing Vulkan instance was created without surface support.";
    }

    /// <summary>
    /// String resources of the engine.
    /// </summary>
    internal static class SharpEngineResources
    {
        internal static class EngineStringResources
        {
            /// <summary>
            /// Composite format with two placeholders, {0} for the rejected step and {1} for the
            /// list that already owns it; fill it through GetString.
            /// </summary>
            public const string CannotAddRenderingStepBecauseItAlreadyBelongsToAnotherRenderingStepList = "Cannot add rendering step {0} because it already belongs to another rendering steps list ({1}).";
            public const string RenderingStepsList_CopyTo_IncompleteRelativeToTheDestinationArray = "The number of rendering steps is bigger than the available space in the destination array.";
            public const string RenderingStepsList_CopyTo_IncompleteRelativeToTheDestinationArray_2 = "Check the array length and the array index.";
            public const string RenderingStepsList_CopyTo_TheArrayMustBeOfTypeRenderingStepArray = "The array must be of type RenderingStep[].";
            public const string RenderingStepsList_EnumerationContainsUnexpectedNull = "The rendering steps enumeration contains an unexpected null value.";
            public const string RenderingStepsList_ItemsCollectionIsEmpty = "The rendering steps collection is empty.";
            public const string RenderingStepsList_ListChangedDuringEnumeration = "The rendering steps list was changed during enumeration.";
            public const string RenderingStepsList_ReadonlyMustNotBeNull = "The current rendering step must not be null.";
            public const string RenderingStepsList_ScenePropMustNotBeNull = "The Scene property must not be null.";

            /// <summary>
            /// Formats with the invariant culture, so numbers in the arguments render the same on
            /// every machine. A format with more placeholders than arguments throws
            /// FormatException, as string.Format does. E.g. the text above with "Shadow" and "Main"
            /// gives "Cannot add rendering step Shadow because it already belongs to another
            /// rendering steps list (Main)."
            /// </summary>
            public static string GetString(string format, params object?[] args) => string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args);
        }
    }

    /// <summary>
    /// Messages of the rendering steps.
    /// </summary>
    internal static class ApplicationStrings
    {
        public const string RenderingStep_RenderRssAreZero = "Cannot render because the render area size is zero.";
    }

    /// <summary>
    /// Builds common error messages.
    /// </summary>
    internal static class ErrorMessages
    {
        /// <summary>
        /// Plain concatenation with nothing added after methodName; e.g. "Render" gives "Scene is
        /// not assigned when calling Render".
        /// </summary>
        public static string GetSceneIsNotAssigned(string methodName) => "Scene is not assigned when calling " + methodName;
    }
}

namespace Telrabex.SharpEngine.Resources
{
    /// <summary>
    /// Exception messages.
    /// </summary>
    internal static class Exceptions
    {
        internal static class LicenseEx
        {
            public const string LicenseChecked = "The license was already set.";
        }
    }
}
