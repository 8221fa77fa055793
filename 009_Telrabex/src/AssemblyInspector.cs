/*
 * Works out the simple name of the running program's assembly, tests loaded assemblies against two
 * static lists built once in the static constructor from ResourceStringDecryptor values, and
 * checks the public key token of the assembly that holds SceneView against a fixed hash.
 * GetProgramAssemblyName tries the entry assembly first, then falls back to the first loaded
 * assembly that neither exclusion test rejects, and trims the result to its simple name.
 * VerifyLicenseAssembly reports every failure through ThreadFailure.Fail with its own error code
 * before it returns false.
 */
using System;
using System.Diagnostics;
using System.Reflection;

internal class AssemblyInspector
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private static readonly string? TypeName;

    /// <summary>
    /// Matched by ordinal, case-sensitive StartsWith against whole assembly display names.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private static readonly string[] ExcludedPrefixes;

    /// <summary>
    /// Never compared alone: IsExcludedAssemblyName always joins each entry with the decrypted
    /// pieces around it before it matches.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private static readonly string[] ExcludedNames;

    #region Constructors

    /// <summary>
    /// Runs before the first use of any static member, so both lists are filled before any
    /// exclusion test reads them.
    /// </summary>
    static AssemblyInspector()
    {
        TypeName = typeof(AssemblyInspector).FullName;

        ExcludedPrefixes = new string[]
        {
            ResourceStringDecryptor.Decrypt("", 60999),
            ResourceStringDecryptor.Decrypt("", 62723),
            ResourceStringDecryptor.Decrypt("", 61870),
            ResourceStringDecryptor.Decrypt("", 60766),
            ResourceStringDecryptor.Decrypt("", 58172),
            ResourceStringDecryptor.Decrypt("", 58940),
            ResourceStringDecryptor.Decrypt("", 62084),
            ResourceStringDecryptor.Decrypt("", 57662),
            ResourceStringDecryptor.Decrypt("", 62405),
            ResourceStringDecryptor.Decrypt("", 60672)
        };

        ExcludedNames = new string[]
        {
            ResourceStringDecryptor.Decrypt("", 57662),
            ResourceStringDecryptor.Decrypt("", 58140),
            ResourceStringDecryptor.Decrypt("", 63431),
            ResourceStringDecryptor.Decrypt("", 62683),
            ResourceStringDecryptor.Decrypt("", 58623),
            ResourceStringDecryptor.Decrypt("", 63593)
        };
    }

    public AssemblyInspector()
    {
    }
    #endregion  // Constructors

    #region Methods

    [DebuggerNonUserCode]
    [DebuggerHidden]
    public static string? GetProgramAssemblyName()
    {
        string? entryAssemblyFullName = null;

        try
        {
            Assembly? entryAssembly = Assembly.GetEntryAssembly();
            if (entryAssembly != null)
                entryAssemblyFullName = entryAssembly.FullName;
        }
        catch
        {
            // ignored
        }

        // GetEntryAssembly returns null when no managed entry point started the process, for
        // example under an unmanaged host.
        if (entryAssemblyFullName == null)
        {
            try
            {
                Assembly[] loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();

                for (var i = 0; i < loadedAssemblies.Length; i++)
                {
                    Assembly assembly = loadedAssemblies[i];
                    string? assemblyName = assembly.FullName;

                    // An assembly with a null full name also ends the search, which leaves the
                    // result null.
                    if (assemblyName == null || (!StartsWithExcludedPrefix(assemblyName) && !IsExcludedAssemblyName(assemblyName)))
                    {
                        entryAssemblyFullName = assembly.FullName;
                        break;
                    }
                }
            }
            catch
            {
                // ignored
            }
        }

        entryAssemblyFullName = GetAssemblyNameFromFullName(entryAssemblyFullName);

        return entryAssemblyFullName;
    }

    [DebuggerNonUserCode]
    [DebuggerHidden]
    private static string? GetAssemblyNameFromFullName(in string? fullName)
    {
        if (fullName == null)
            return null;

        int separatorIndex = fullName.IndexOf(',');
        if (separatorIndex == -1)
            return fullName;

        string assemblyName = fullName.Substring(0, separatorIndex);
        return assemblyName;
    }

    [DebuggerNonUserCode]
    [DebuggerHidden]
    public static bool StartsWithExcludedPrefix(string assemblyName)
    {
        for (var i = 0; i < ExcludedPrefixes.Length; i++)
        {
            if (assemblyName.StartsWith(ExcludedPrefixes[i], StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    [DebuggerNonUserCode]
    [DebuggerHidden]
    public static bool IsExcludedAssemblyName(string assemblyFullName)
    {
        string[] excludedNames;

        if (assemblyFullName.IndexOf(',') != -1)
        {
            if (assemblyFullName.StartsWith(ResourceStringDecryptor.Decrypt("", 60439), StringComparison.Ordinal))
                return true;

            excludedNames = ExcludedNames;

            for (var i = 0; i < excludedNames.Length; i++)
            {
                string excludedName = excludedNames[i];

                if (assemblyFullName.StartsWith(ResourceStringDecryptor.Decrypt("", 60643) + excludedName + ResourceStringDecryptor.Decrypt("", 63083), StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        if (assemblyFullName.Equals(ResourceStringDecryptor.Decrypt("", 58641), StringComparison.Ordinal))
            return true;

        excludedNames = ExcludedNames;

        for (var i = 0; i < excludedNames.Length; i++)
        {
            string excludedName = excludedNames[i];

            if (assemblyFullName.Equals(ResourceStringDecryptor.Decrypt("", 60643) + excludedName, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    [DebuggerNonUserCode]
    [DebuggerHidden]
    public static bool IsAssemblyLoaded(string assemblyName)
    {
        Assembly[] loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();

        for (var i = 0; i < loadedAssemblies.Length; i++)
        {
            string? fullName = loadedAssemblies[i].FullName;

            if (fullName != null && fullName.StartsWith(assemblyName) && GetAssemblyNameFromFullName(fullName) == assemblyName)
                return true;
        }

        return false;
    }

    [DebuggerNonUserCode]
    [DebuggerHidden]
    public static bool HasForeignAssembly()
    {
        Assembly[] loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();

        for (var i = 0; i < loadedAssemblies.Length; i++)
        {
            string? fullName = loadedAssemblies[i].FullName;

            if (fullName != null &&
                fullName.StartsWith(ResourceStringDecryptor.Decrypt("", 60139), StringComparison.Ordinal) &&
                fullName.Contains(ResourceStringDecryptor.Decrypt("", 60579), StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    [DebuggerNonUserCode]
    [DebuggerHidden]
    public static bool VerifyLicenseAssembly()
    {
        bool isValid = false;
        string? assemblyFullName = typeof(Telrabex.SharpEngine.SceneView).Assembly.FullName;

        try
        {
            if (string.IsNullOrEmpty(assemblyFullName))
            {
                ThreadFailure.Fail(ThreadFailure.ErrorCode.MissingAssemblyName);
                return false;
            }

            int indexOfEqualsChar = assemblyFullName.LastIndexOf('=');

            if (indexOfEqualsChar == -1)
            {
                ThreadFailure.Fail(ThreadFailure.ErrorCode.PublicKeyTokenNotFound);
                return false;
            }

            // Rejects only when the '=' lies before index 14 and none of the three characters
            // before it match. If the '=' lies below index 3, these reads throw, and the catch
            // reports AssemblyCheckFailed.
            if (indexOfEqualsChar < 14 &&
                assemblyFullName[indexOfEqualsChar - 3] != 'k' &&
                assemblyFullName[indexOfEqualsChar - 2] != 'e' &&
                assemblyFullName[indexOfEqualsChar - 1] != 'n')
            {
                ThreadFailure.Fail(ThreadFailure.ErrorCode.PublicKeyTokenNotFound);
                return false;
            }

            string publicKeyToken = assemblyFullName.Substring(indexOfEqualsChar + 1);

            if (string.IsNullOrEmpty(publicKeyToken) || publicKeyToken == ResourceStringDecryptor.Decrypt("", 59904))
            {
                ThreadFailure.Fail(ThreadFailure.ErrorCode.MissingPublicKeyToken);
                return false;
            }

            isValid = BinaryCodec.ComputeHash(publicKeyToken) == -1667472314;

            if (!isValid)
                ThreadFailure.Fail(ThreadFailure.ErrorCode.InvalidPublicKeyToken);
        }
        catch
        {
            // isValid is still false here unless the throw came after it was set, so a thrown
            // check normally returns false.
            ThreadFailure.Fail(ThreadFailure.ErrorCode.AssemblyCheckFailed);
        }

        return isValid;
    }
    #endregion  // Methods
}
