using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Telrabex.SharpEngine;

/// <summary>
/// Provides access to license information.
/// </summary>
public static class Licensing
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private static string[] Data;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private static object[] LicenseState;

    /// <summary>
    /// Gets the name of the license owner.
    /// Returns <c>null</c> when <see cref="SetLicense(string, string, string)"/> has not been called yet.
    /// </summary>
    public static string LicenseOwner => Data?[0];
    /// <summary>
    /// Gets the type of the license.
    /// Returns <c>null</c> when <see cref="SetLicense(string, string, string)"/> has not been called yet.
    /// </summary>
    public static string LicenseType => Data?[1];
    /// <summary>
    /// Gets the license platforms.
    /// Returns <c>null</c> when <see cref="SetLicense(string, string, string)"/> has not been called yet.
    /// </summary>
    public static string Platforms => Data?[2];

    /// <summary>
    /// Gets a value indicating if the license was checked by calling the Telrabex.SharpEngine.Utils.VerifyLicense method.
    /// Returns <c>false</c> when <see cref="SetLicense(string, string, string)"/> has not been called yet.
    /// </summary>
    public static bool IsLicenseChecked => LicenseState != null;
    /// <summary>
    /// Gets a value indicating if the license was checked by calling the Telrabex.SharpEngine.Utils.VerifyLicense method
    /// and the license is valid.
    /// Returns <c>false</c> when <see cref="SetLicense(string, string, string)"/> has not been called yet or when the license is not valid.
    /// </summary>
    public static bool IsLicenseValid => IsLicenseChecked && (bool)LicenseState[0];
    /// <summary>
    /// Gets a value indicating if the license was checked and if the used license is Trial license.
    /// Returns <c>false</c> when <see cref="SetLicense(string, string, string)"/> has not been called yet or when the used license is not Trial license.
    /// </summary>
    public static bool IsTrialLicense => IsLicenseChecked && (System.DateTime)LicenseState[1] != System.DateTime.MaxValue;
    /// <summary>
    /// Gets the expiration date of the used Trial license.
    /// Returns System.DateTime.MinValue when <see cref="SetLicense(string, string, string)"/> has not been called yet or when the license is not Trial license.
    /// </summary>
    public static System.DateTime TrialExpirationDate => IsLicenseChecked
        ? (System.DateTime)LicenseState[1]
        : System.DateTime.MinValue;
    /// <summary>
    /// Returns the updates time limit for the used license.
    /// </summary>
    public static System.DateTime UpdatesTimeLimit => IsLicenseChecked
        ? (System.DateTime)LicenseState[2]
        : System.DateTime.MinValue;

    /// <summary>
    /// Sets the license.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetLicense(string licenseOwner, string licenseType, string license)
    {
        if (string.IsNullOrEmpty(licenseOwner))
            throw new ArgumentNullException(nameof(licenseOwner));
        if (string.IsNullOrEmpty(licenseType))
            throw new ArgumentNullException(nameof(licenseType));
        if (string.IsNullOrEmpty(license))
            throw new ArgumentNullException(nameof(license));
        if (Data is not null)
            throw new InvalidOperationException(Resources.Exceptions.LicenseEx.LicenseChecked);

        // validate the licenseType
        const string defaultPlatforms = Platform.Any;
        if (GetIndex(licenseType, KnownLicenseTypes) == -1)
            throw new ArgumentException("Invalid value '" + licenseType + "'. Use one of the known license types.");

        // validate the platform
        bool isPlatformValid = true;
        if (defaultPlatforms != Platform.Any && defaultPlatforms.Equals(Platform.All, StringComparison.OrdinalIgnoreCase))
        {
            var platforms = defaultPlatforms.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var p in platforms)
            {
                if (GetIndex(p, KnownPlatforms) == -1)
                {
                    isPlatformValid = false;
                    break;
                }
            }
        }

        if (!isPlatformValid)
            throw new ArgumentException("Invalid value '" + defaultPlatforms + "'. Use one of the known platforms.");


        string callingAssemblyName;
        try
        {
            callingAssemblyName = System.Reflection.Assembly.GetCallingAssembly().GetName().Name ?? "";
        }
        catch
        {
            callingAssemblyName = "";
        }

        string[] licenseData = [licenseOwner, licenseType, defaultPlatforms, license, callingAssemblyName, ""];

        var setDataHashCode = StringHasher.ComputeHash(licenseData);
        licenseData[5] = setDataHashCode.ToString();

        Data = licenseData;
    }

    /// <summary>
    /// Sets the license.
    /// </summary>
    /// <param name="licenseOwner">Name of the owner of the license.</param>
    /// <param name="licenseType">One of the known license types (Trial, Standard, ProfessionalDeveloper, Ultimate)</param>
    /// <param name="platforms">Platforms for which the license is valid. Platforms can be one of "Universal" or "Any" keyword or a list of platform. (WPF, NetCore)</param>
    /// <param name="license">A string with license key (obtained from customer portal page)</param>
    /// <exception cref="ArgumentNullException">Thrown when any of the parameters is null or empty</exception>
    /// <exception cref="ArgumentException">Thrown when specified licenseType or platforms are not known values</exception>
    public static void SetLicense(string licenseOwner, string licenseType, string platforms, string license)
    {
        if (string.IsNullOrEmpty(licenseOwner))
            throw new ArgumentNullException(nameof(licenseOwner));
        if (string.IsNullOrEmpty(licenseType))
            throw new ArgumentNullException(nameof(licenseType));
        if (string.IsNullOrEmpty(platforms))
            throw new ArgumentNullException(nameof(platforms));
        if (string.IsNullOrEmpty(license))
            throw new ArgumentNullException(nameof(license));

        if (Data is not null)
            throw new InvalidOperationException(Resources.Exceptions.LicenseEx.LicenseChecked);

        // validate the licenseType
        if (GetIndex(licenseType, KnownLicenseTypes) == -1)
            throw new ArgumentException("Invalid value '" + licenseType + "'. Use one of the known license types.");

        // validate the platform
        bool isPlatformValid = true;
        if (platforms != Platform.Any && !platforms.Equals(Platform.All, StringComparison.OrdinalIgnoreCase))
        {
            var platformsArray = platforms.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var p in platformsArray)
            {
                if (GetIndex(p, KnownPlatforms) == -1)
                {
                    isPlatformValid = false;
                    break;
                }
            }
        }

        if (!isPlatformValid)
            throw new ArgumentException("Invalid value '" + platforms + "'. Use one of the known platforms.");


        string callingAssemblyName;
        try
        {
            callingAssemblyName = System.Reflection.Assembly.GetCallingAssembly().GetName().Name ?? "";
        }
        catch
        {
            callingAssemblyName = "";
        }

        string[] licenseData = [licenseOwner, licenseType, platforms, license, callingAssemblyName, ""];

        var setDataHashCode = StringHasher.ComputeHash(licenseData);
        licenseData[5] = setDataHashCode.ToString();

        Data = licenseData;
    }

    [DebuggerNonUserCode]
    private static int GetIndex(string str, string[] array)
    {
        if (string.IsNullOrEmpty(str))
            return -1;

        var index = -1;
        for (var i = 0; i < array.Length; i++)
        {
            if (str.Equals(array[i], StringComparison.OrdinalIgnoreCase))
            {
                index = i;
                break;
            }
        }

        return index;
    }

    /// <summary>
    /// Returns the stored license data.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    [DebuggerNonUserCode, DebuggerHidden, StackTraceHidden]
    internal static string[] GetLicenseData()
    {
        return Data;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [DebuggerNonUserCode, DebuggerHidden, StackTraceHidden]
    internal static void SetLicenseValues(object[] licenseState)
    {
        LicenseState = licenseState;
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private static readonly string[] KnownLicenseTypes = ["Trial", "Standard", "ProfessionalDeveloper", "Ultimate"];
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private static readonly string[] KnownPlatforms = [Platform.NetCore, Platform.Framework, Platform.WPF, Platform.WinUI, Platform.UWP, Platform.iOS, Platform.Android];
}
