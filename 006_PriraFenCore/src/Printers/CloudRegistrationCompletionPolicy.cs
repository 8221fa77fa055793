namespace PriraFen.Core.Printers;

/// <summary>Defines which cloud registration responses are sufficient to complete Add Device.</summary>
public static class CloudRegistrationCompletionPolicy
{
    /// <summary>Returns whether the completed registration must also report the printer online.</summary>
    public static bool RequiresOnlineConfirmation(bool isRegistrationOnly) => !isRegistrationOnly;
}
