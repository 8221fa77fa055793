/*
 * Decides at run time whether the SharpEngine-based program holds a usable license, and publishes
 * the result to the engine through Licensing.SetLicenseValues. Activate runs PerformLicenseCheck,
 * which reads six license lines, checks their hash, unwraps a binary record and tests revision,
 * expiry, build date, key title and program assembly name. Any failed test shows a Toast and
 * returns early, leaving the license unregistered. CheckActive activates on first use and then
 * cross-checks the timestamps Activate left in this object and in Toast.LastTickCount. When no
 * license is registered, VulkanInstance.isTracingEnabled stays on, and CheckActive uses that flag
 * to decide whether to report a failure.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Telrabex.SharpEngine;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

internal class LicenseManager
{
    private static readonly string LogArea = typeof(LicenseManager).FullName!;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static readonly LicenseManager Instance = new();

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private static readonly string ProductTitle = ResourceStringDecryptor.Decrypt("", 57821);

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private static readonly string SharpEngineLicenseKeySuffix = ResourceStringDecryptor.Decrypt("", 60750);

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private static readonly string SharpEngineRuntimeDllName = ResourceStringDecryptor.Decrypt("", 59951);

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsPerpetual { get; private set; }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsRegistered { get; private set; }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsFaulted { get; private set; }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsSigned { get; private set; }


    #region Fields

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private int _checkLicenseCalled;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private long _checkLicenseStartTime;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private long _lastLicenseKeysCheckTime;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string? _productName;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private Version _productVersion = new();

    #endregion

    #region Public Methods

    [DebuggerHidden, DebuggerNonUserCode, StackTraceHidden]
    public void Activate()
    {
        // The first call always runs the check. A later call runs it again only when the current
        // data is unsigned and license data now exists; it then clears the old toast and tracing
        // first.
        if (Interlocked.Increment(ref _checkLicenseCalled) > 1)
        {
            if (IsSigned || !HasLicenseData())
                return;

            Toast.Dismiss();
            VulkanInstance.isTracingEnabled = false;
        }

        try
        {
            // Cleared before the check so that an early return inside PerformLicenseCheck leaves
            // the instance unregistered.
            IsPerpetual = false;
            IsRegistered = false;

            PerformLicenseCheck();

            // Set whether or not the check registered the license; IsCheckConsistent treats a
            // false value as a check that never completed.
            IsFaulted = true;

            // One timestamp is written to both places so IsCheckConsistent can detect a later
            // change to either one.
            var checkEndTime = DateTime.Now.Ticks;
            Interlocked.Exchange(ref _lastLicenseKeysCheckTime, checkEndTime);
            Interlocked.Exchange(ref Toast.LastTickCount, checkEndTime);

            // Tracing stays on for unregistered use; CheckActive only raises LicenseNotRegistered
            // when tracing is off.
            if (!IsRegistered)
                VulkanInstance.isTracingEnabled = true;
        }
        catch (Exception ex)
        {
            // Marked before rethrowing so the state still reads as a finished check; the original
            // exception is kept as the inner exception.
            IsFaulted = true;
            throw new Exception(ResourceStringDecryptor.Decrypt("", 63616), ex);
        }
    }

    [DebuggerHidden, DebuggerNonUserCode, StackTraceHidden]
    public void CheckActive()
    {
        // Lazy activation: the first CheckActive call runs Activate itself.
        if (_checkLicenseCalled == 0)
        {
            Activate();

            if (_checkLicenseCalled == 0)
            {
                ThreadFailure.Fail(ThreadFailure.ErrorCode.LicenseNotActivated);
                ResetLicense();
                return;
            }
        }

        if (IsRegistered)
        {
            // A registered license is kept only while the recorded timestamps agree; otherwise it
            // is reset to unlicensed.
            if (!IsCheckConsistent())
            {
                ResetLicense();
                return;
            }
        }
        else
        {
            var isTracingEnabled = VulkanInstance.isTracingEnabled;

            if (!IsRegistered && !isTracingEnabled)
                ThreadFailure.Fail(ThreadFailure.ErrorCode.LicenseNotRegistered);
        }
    }

    #endregion

    #region Private Methods

    [DebuggerHidden, DebuggerNonUserCode, StackTraceHidden]
    private void PerformLicenseCheck()
    {
        Interlocked.Exchange(ref _checkLicenseStartTime, DateTime.Now.Ticks);

        var todayDate = DateTime.Today;

        var currentAssemblyName = this.GetType().Assembly.GetName();
        // The assembly version supplies the build number used later to derive the build date.
        _productVersion = currentAssemblyName.Version ?? new Version();
        _productName ??= currentAssemblyName.Name;

        // If the license assembly fails verification, nothing else runs and the instance stays
        // unregistered.
        if (!AssemblyInspector.VerifyLicenseAssembly())
            return;

        string[]? licenseKeysLines = null;
        LoadLicenseData(ref licenseKeysLines);

        // Publishes an unlicensed state first, so each early return below leaves the engine
        // unlicensed.
        UpdateLicenseValues(false, false, DateTime.MinValue, DateTime.MinValue, false);

        if (licenseKeysLines != null && licenseKeysLines.Length == 6)
        {
            var lastArrayItem = licenseKeysLines[5];

            // Blanked in place so the hash covers the same array shape that was signed.
            licenseKeysLines[5] = "";

            var hashString = BinaryCodec.ComputeHash(licenseKeysLines).ToString();

            if (lastArrayItem != hashString)
            {
                ThreadFailure.Fail(ThreadFailure.ErrorCode.InvalidLicenseSignature);
                return;
            }

            IsSigned = true;
        }
        else
        {
            // Data of any other length, or no data, is treated as unsigned and may come from the
            // trace file instead.
            IsSigned = false;
        }

        // Falls back to the trace file records only when Licensing supplied no data; signed or
        // wrongly sized arrays are kept.
        licenseKeysLines ??= TraceFile.Instance.LoadRecords();

        // Without six lines there is no license to read, so a toast names the key suffix and
        // runtime DLL and the check ends.
        if (licenseKeysLines == null || licenseKeysLines.Length != 6)
        {
            Toast.Show($"{ResourceStringDecryptor.Decrypt("", 58810)}{SharpEngineLicenseKeySuffix}{ResourceStringDecryptor.Decrypt("", 60173)}{SharpEngineRuntimeDllName}{ResourceStringDecryptor.Decrypt("", 61857)}", null, 580f);
            return;
        }


        var licenseKey                = licenseKeysLines[0];
        var productName               = licenseKeysLines[1];
        var specialLicenseString      = licenseKeysLines[3];
        var checkCode                 = licenseKeysLines[4];

        // An empty or null key becomes an empty string, which cannot match a nonempty record title
        // further down.
        var safeLicenseKey = !string.IsNullOrEmpty(licenseKey) ? BinaryRecord.ToSafeKey(licenseKey) : "";

        // The fourth line is hex text that holds the wrapped record; a failed conversion or unwrap
        // ends the check with a toast.
        var packedData = PayloadCodec.FromHex(specialLicenseString);

        bool isUnwrapped;
        byte[]? recordData;

        if (packedData == null)
        {
            isUnwrapped = false;
            recordData = null;
        }
        else
        {
            // Exceptions from unwrapping count as a failed unwrap rather than propagating to
            // Activate.
            try
            {
                isUnwrapped = PayloadCodec.TryUnwrap(packedData, out recordData, 8);
            }
            catch (Exception)
            {
                isUnwrapped = false;
                recordData = null;
            }
        }

        if (!isUnwrapped || recordData == null)
        {
            Toast.Show(ResourceStringDecryptor.Decrypt("", 57662), null, 580f);
            return;
        }

        var record = new BinaryRecord();
        record.ReadHeader(recordData);

        if (!record.IsValid)
        {
            Toast.Show(ResourceStringDecryptor.Decrypt("", 60141), null, 580f);
            return;
        }

        // Only record revisions from 2000 to 2029 inclusive are accepted.
        if (record.Revision < 2000 || record.Revision > 2029)
        {
            Toast.Show($"{ResourceStringDecryptor.Decrypt("", 63215)}{record.Revision}{ResourceStringDecryptor.Decrypt("", 61391)}", null, 580f);
            return;
        }

        // The product-name line is looked up to get the product's revision and license kind; -1 or
        // Unknown means the name is not known.
        CodeTable.TryLookup(productName, out var productRevision, out var productKind);

        if (productRevision == -1 || productKind == BinaryRecord.RecordKind.Unknown)
        {
            Toast.Show(string.Concat(ResourceStringDecryptor.Decrypt("", 62881), productName, ResourceStringDecryptor.Decrypt("", 59245)), null, 580f);
            return;
        }

        // The product revision may equal the record revision or be exactly ten below it. For
        // example, a record revision of 2025 accepts product revision 2025 or 2015 and rejects
        // 2020.
        if (productRevision != record.Revision && productRevision != record.Revision - 10)
        {
            Toast.Show(string.Concat(ResourceStringDecryptor.Decrypt("", 62771), productName, ResourceStringDecryptor.Decrypt("", 59888)), null, 580f);
            return;
        }

        // Three kinds count as perpetual, and that choice changes the expiry message, the
        // update-date test, the limitation flag and the daily reminder.
        IsPerpetual = productKind == BinaryRecord.RecordKind.Perpetual ||
                      productKind == BinaryRecord.RecordKind.PerpetualTeam ||
                      productKind == BinaryRecord.RecordKind.PerpetualSite;

        // MinValue means no expiry. Otherwise a license expires once today is past ExpiresAt, and
        // perpetual and other licenses get different messages.
        if (record.ExpiresAt != DateTime.MinValue && todayDate > record.ExpiresAt)
        {
            if (IsPerpetual)
            {
                Toast.Show($"{ResourceStringDecryptor.Decrypt("", 61412)}{record.ExpiresAt.ToString(ResourceStringDecryptor.Decrypt("", 59507))}{ResourceStringDecryptor.Decrypt("", 58118)}{SharpEngineRuntimeDllName}{ResourceStringDecryptor.Decrypt("", 59812)}{SharpEngineLicenseKeySuffix}{ResourceStringDecryptor.Decrypt("", 61243)}",
                           ResourceStringDecryptor.Decrypt("", 58946), 580f);
                return;
            }

            Toast.Show(string.Format(ResourceStringDecryptor.Decrypt("", 60971), record.ExpiresAt, ProductTitle), null, 580f);
            return;
        }

        DateTime buildDate;
        // Build numbers above 6000 are taken as days since the start of 2000; for example, Build
        // 6001 gives the date 6001 days after that. Builds of 6000 or less use today's date.
        if (_productVersion.Build > 6000)
            buildDate = new DateTime(2000, 1, 1).AddDays(_productVersion.Build);
        else
            buildDate = DateTime.Today;

        // Non-perpetual licenses cover only builds dated on or before UpdatedAt; trial licenses
        // get their own message and title.
        if (!IsPerpetual && record.UpdatedAt != DateTime.MinValue && buildDate > record.UpdatedAt)
        {
            var versionText = $"{_productVersion.Major}{ResourceStringDecryptor.Decrypt("", 61243)}{_productVersion.Minor}{ResourceStringDecryptor.Decrypt("", 61243)}{_productVersion.Build}";

            if (productKind == BinaryRecord.RecordKind.Trial)
            {
                var trialMessage = $"{ResourceStringDecryptor.Decrypt("", 61962)}{versionText}{ResourceStringDecryptor.Decrypt("", 60976)}{buildDate.ToString(ResourceStringDecryptor.Decrypt("", 59507))}" +
                                   $"{ResourceStringDecryptor.Decrypt("", 60707)}{record.UpdatedAt.ToString(ResourceStringDecryptor.Decrypt("", 59507))}{ResourceStringDecryptor.Decrypt("", 58976)}{versionText}" +
                                   $"{ResourceStringDecryptor.Decrypt("", 58831)}{SharpEngineLicenseKeySuffix}{ResourceStringDecryptor.Decrypt("", 59410)}";

                Toast.Show(trialMessage, ResourceStringDecryptor.Decrypt("", 58337), 620f);
                return;
            }

            var updateMessage = $"{ResourceStringDecryptor.Decrypt("", 61962)}{versionText}{ResourceStringDecryptor.Decrypt("", 60976)}{buildDate.ToString(ResourceStringDecryptor.Decrypt("", 59507))}" +
                                $"{ResourceStringDecryptor.Decrypt("", 63229)}{record.UpdatedAt.ToString(ResourceStringDecryptor.Decrypt("", 59507))}{ResourceStringDecryptor.Decrypt("", 58463)}" +
                                $"{SharpEngineLicenseKeySuffix}{ResourceStringDecryptor.Decrypt("", 59021)}";

            Toast.Show(updateMessage, ResourceStringDecryptor.Decrypt("", 57883), 620f);
            return;
        }

        // When the record has a title, it must match the key's safe form, ignoring case. A null
        // license key is replaced by placeholder text in the message.
        if (!string.IsNullOrEmpty(record.Title))
        {
            if (safeLicenseKey == null || !safeLicenseKey.Equals(record.Title, StringComparison.OrdinalIgnoreCase))
            {
                string licenseInfo;
                if (IsPerpetual)
                    licenseInfo = string.Concat(ResourceStringDecryptor.Decrypt("", 58118), SharpEngineLicenseKeySuffix);
                else
                    licenseInfo = ResourceStringDecryptor.Decrypt("", 59166);

                var messageFormat = ResourceStringDecryptor.Decrypt("", 61491);
                var licenseKeyText = licenseKey ?? ResourceStringDecryptor.Decrypt("", 58657);

                Toast.Show(string.Format(messageFormat, licenseKeyText, licenseInfo), null, 580f);
                return;
            }
        }

        // The rules for the program assembly name depend on whether it is known and whether the
        // record carries a Remark.
        var programAssemblyName = AssemblyInspector.GetProgramAssemblyName();

        // With no program name, a Remark must name a loaded assembly, and a Samples license needs
        // some foreign assembly to be present.
        if (string.IsNullOrEmpty(programAssemblyName))
        {
            Log.Warn?.Write(LogArea, ResourceStringDecryptor.Decrypt("", 62392), Array.Empty<object>());

            if (!string.IsNullOrEmpty(record.Remark))
            {
                if (!AssemblyInspector.IsAssemblyLoaded(record.Remark))
                {
                    Toast.Show(string.Concat(ResourceStringDecryptor.Decrypt("", 59748), record.Remark, ResourceStringDecryptor.Decrypt("", 57554)), null, 580f);
                    return;
                }
            }
            else if (productKind == BinaryRecord.RecordKind.Samples)
            {
                if (!AssemblyInspector.HasForeignAssembly())
                {
                    Toast.Show(string.Concat(ResourceStringDecryptor.Decrypt("", 57572), SharpEngineLicenseKeySuffix, ResourceStringDecryptor.Decrypt("", 61405)), null, 580f);
                    return;
                }
            }
        }
        else if (!string.IsNullOrEmpty(record.Remark))
        {
            // With a Remark, the program assembly name must start with it, compared ordinally.
            if (programAssemblyName == "" || !programAssemblyName.StartsWith(record.Remark, StringComparison.Ordinal))
            {
                if (productKind == BinaryRecord.RecordKind.Trial)
                {
                    Toast.Show(string.Concat(ResourceStringDecryptor.Decrypt("", 61580), ProductTitle, ResourceStringDecryptor.Decrypt("", 61795)), null, 580f);
                    return;
                }

                Toast.Show(string.Concat(ResourceStringDecryptor.Decrypt("", 59385), ProductTitle, ResourceStringDecryptor.Decrypt("", 61243)), null, 580f);
                return;
            }
        }
        else
        {
            // For signed data, the check-code line must equal the program name. AnyApplication
            // records and check codes starting with an excluded prefix skip this test.
            if (IsSigned && !string.IsNullOrEmpty(checkCode) && programAssemblyName != checkCode && record.Kind != BinaryRecord.RecordKind.AnyApplication)
            {
                if (!AssemblyInspector.StartsWithExcludedPrefix(checkCode))
                {
                    Toast.Show($"{ResourceStringDecryptor.Decrypt("", 57875)}{productName}{ResourceStringDecryptor.Decrypt("", 57999)}{programAssemblyName}{ResourceStringDecryptor.Decrypt("", 62539)}{checkCode}{ResourceStringDecryptor.Decrypt("", 61731)}{ProductTitle}{ResourceStringDecryptor.Decrypt("", 59771)}", null, 620f);
                    return;
                }
            }

            // Samples licenses also require a program name that has a given start and contains a
            // given text.
            if (productKind == BinaryRecord.RecordKind.Samples)
            {
                if (!programAssemblyName.StartsWith(ResourceStringDecryptor.Decrypt("", 57471), StringComparison.Ordinal) ||
                    !programAssemblyName.Contains(ResourceStringDecryptor.Decrypt("", 60993), StringComparison.Ordinal))
                {
                    Toast.Show($"{ResourceStringDecryptor.Decrypt("", 60514)}{programAssemblyName}{ResourceStringDecryptor.Decrypt("", 60660)}{SharpEngineLicenseKeySuffix}{ResourceStringDecryptor.Decrypt("", 61405)}", null, 580f);
                    return;
                }
            }
        }

        bool showLimitation;
        if (IsPerpetual)
        {
            showLimitation = false;
        }
        else
        {
            // Only Evaluation and Trial show the limitation. Community also loads the toast icon,
            // but without the limitation flag.
            showLimitation = productKind == BinaryRecord.RecordKind.Evaluation || productKind == BinaryRecord.RecordKind.Trial;

            if (showLimitation || productKind == BinaryRecord.RecordKind.Community)
            {
                // The icon PNG is loaded from an embedded resource on a background task stored in
                // Toast.PendingTask; a missing resource leaves the icon unset.
                Toast.PendingTask = Task.Run(() =>
                {
                    var resourceName = ResourceStringDecryptor.Decrypt("", 60409);

                    using var stream = typeof(VulkanInstance).Assembly.GetManifestResourceStream(resourceName);

                    if (stream != null)
                    {
                        var pngBitmapIO = new PngBitmapIO();
                        Toast.IconImage = pngBitmapIO.LoadBitmap(stream, ResourceStringDecryptor.Decrypt("", 63128), null);
                    }
                });
            }
        }

        // Reached only after every test passed; this is the single place the check registers the
        // license.
        IsRegistered = true;

        UpdateLicenseValues(true, IsPerpetual, record.ExpiresAt, record.UpdatedAt, showLimitation);

        // Perpetual licenses show the remaining-time toast at most once per day, using the date
        // stored in the trace file.
        if (IsPerpetual)
        {
            if (TraceFile.Instance.ReadDate() != todayDate)
            {
                Toast.ShowRemaining(todayDate, record.CreatedAt, record.ExpiresAt);
                TraceFile.Instance.WriteDate(todayDate);
            }
        }
    }

    [DebuggerHidden, DebuggerNonUserCode, StackTraceHidden]
    private void ResetLicense()
    {
        // MaxValue is passed as expiry, but with isPerpetual false UpdateLicenseValues substitutes
        // MaxValue anyway.
        UpdateLicenseValues(false, false, DateTime.MaxValue, DateTime.MinValue, false);
        IsRegistered = false;
    }

    [DebuggerHidden, DebuggerNonUserCode, StackTraceHidden]
    private bool IsCheckConsistent()
    {
        var checkStartTime = Interlocked.Read(ref _checkLicenseStartTime);
        var checkEndTime = Interlocked.Read(ref _lastLicenseKeysCheckTime);
        // All three tests run, even after one fails, so each failure is reported through
        // ThreadFailure before false is returned.
        var isValid = AssemblyInspector.VerifyLicenseAssembly();

        if (!IsFaulted)
        {
            ThreadFailure.Fail(ThreadFailure.ErrorCode.LicenseCheckNotCompleted);
            isValid = false;
        }

        if (checkStartTime == 0 || checkEndTime < checkStartTime)
        {
            ThreadFailure.Fail(ThreadFailure.ErrorCode.InvalidLicenseCheckTime);
            isValid = false;
        }

        var toastTickCount = Interlocked.Read(ref Toast.LastTickCount);

        if (checkEndTime != toastTickCount)
        {
            ThreadFailure.Fail(ThreadFailure.ErrorCode.LicenseCheckTimeMismatch);
            isValid = false;
        }

        return isValid;
    }

    [DebuggerHidden, DebuggerNonUserCode, StackTraceHidden]
    private void UpdateLicenseValues(bool isLicensed, bool isPerpetual, DateTime expiresAt, DateTime updatedAt, bool showLimitation)
    {
        // Only perpetual licenses pass their real expiry; every other license publishes
        // DateTime.MaxValue.
        var expirationDate = isPerpetual ? expiresAt : DateTime.MaxValue;
        // Values are passed as an object array in the fixed order licensed, expiry, updated date,
        // limitation flag.
        Licensing.SetLicenseValues(new object[] { isLicensed, expirationDate, updatedAt, showLimitation });
    }

    [DebuggerHidden, DebuggerNonUserCode, StackTraceHidden]
    private void LoadLicenseData(ref string[]? licenseData)
    {
        licenseData = Licensing.GetLicenseData();
    }

    [DebuggerHidden, DebuggerNonUserCode, StackTraceHidden]
    private bool HasLicenseData()
    {
        // Used by Activate to decide whether a repeat call has new data worth checking again.
        return Licensing.GetLicenseData() != null;
    }

    #endregion
}
