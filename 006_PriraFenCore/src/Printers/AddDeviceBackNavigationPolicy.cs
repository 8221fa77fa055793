/*
 * Back navigation exits only when Wi-Fi provisioning was skipped and the current step is 4 or 5.
 */
namespace PriraFen.Core.Printers;

public static class AddDeviceBackNavigationPolicy
{
    public const int LocalDiscoveryTransitionStep = 4;
    public const int CloudRegistrationStep = 5;

    public static bool ShouldExitAfterSkippedProvisioning(int currentStep, bool skippedWifiProvisioning) =>
        skippedWifiProvisioning && currentStep is LocalDiscoveryTransitionStep or CloudRegistrationStep;
}
