/*
 * Holds one global notification as static state. ShowNotification checks its input, replaces
 * Details with the title, message, colors, width, button text and warning flag, and sets IsSticky
 * and ExpiresAt. Show, ShowFor and ShowRemaining only build the text, colors and lifetime before
 * calling it, and Dismiss clears the state again. None of these methods draws anything; they
 * record what is shown and until when. The static constructor sets WindowDesign, the colors and
 * the sizes before any of these methods runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using Telrabex.SharpEngine;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;

internal static class Toast {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private static readonly string WindowDesign;

    public const float DefaultWidth = 580;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static bool IsSticky;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static long LastTickCount;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static List<KeyValuePair<string, object>> Details;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static readonly Color4 AccentColor;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static readonly Color4 WarningColor;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static readonly Color4 TextColor;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static readonly Color4 BackgroundColor;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static float TitleFontSize;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static float BorderWidth;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static float RowHeight;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static float IconSize;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static float SpacingTop;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static float MessageFontSize;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static float SubtitleFontSize;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static DateTime ExpiresAt;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static System.Threading.Tasks.Task PendingTask;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static RawImageData IconImage;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static GpuImage IconTexture;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static DateTime StartedAt;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static SceneView HostView;

    public const double FadeFactor = 1.5;
    
    
    static Toast()
    {
        WindowDesign = ResourceStringDecryptor.Decrypt("", 62707);

        // The accent and warning colors use alpha 240, so they are slightly see-through, while the
        // text and background colors are opaque.
        AccentColor = Color4.FromByteRgba(56, 142, 246, 240);
        WarningColor = Color4.FromByteRgba(255, 122, 0, 240);
        TextColor = Color4.FromByteRgba(255, 255, 255, 255);
        BackgroundColor = Color4.FromByteRgba(33, 33, 33, 255);

        TitleFontSize = 24;
        BorderWidth = 3;
        RowHeight = 30;
        IconSize = 22;
        SpacingTop = 16;
        MessageFontSize = 28;
        SubtitleFontSize = 20;
    }

    /// <summary>
    /// Passing TimeSpan.MaxValue as closeAfter produces a notification with no expiry.
    /// </summary>
    public static void Show(string message, string title = null, float minWidth = 580) =>
        ShowFor(message, title, TimeSpan.MaxValue, minWidth);

    public static void ShowFor(string message, string title, TimeSpan closeAfter, float minWidth = 580) {
        if (title == null)
            title = WindowDesign + ResourceStringDecryptor.Decrypt("", 57668);
        
        // ShowFor shows the notification with the warning color and as sticky, yet passes
        // isWarning as false.
        ShowNotification(title, message,
            WarningColor, TextColor, closeAfter, minWidth, ResourceStringDecryptor.Decrypt("", 62871), false, true);
    }
    
    
    public static void ShowRemaining(DateTime nowDate, DateTime expirationDate, DateTime limit)
    {
        const bool isDayLeft = false;
        
        string description;
        Color4 backgroundColor;
        TimeSpan showMessageTimeSpan;

        if (limit != DateTime.MaxValue) {
            // Today is taken at 23:59:59, so the current day counts as almost complete before the
            // day count is truncated.
            var expireDate = new DateTime(nowDate.Year, nowDate.Month, nowDate.Day, 23, 59, 59);
            
            var tryPeriod = (int)(limit - expirationDate).TotalDays;
            var currentPeriod = (int)(expireDate - expirationDate).TotalDays;
            // Casting TotalDays to int drops the fraction. With expirationDate Jan 1, limit Jan 31
            // and now Jan 10, tryPeriod is 30, currentPeriod is 9 (from 9.99 days) and daysLeft is
            // 21.
            var daysLeft = tryPeriod - currentPeriod;

            // More than 21 days left gives only the two period counts. Twenty-one or fewer adds a
            // days-left phrase, with separate texts for more than one day, exactly one day, and
            // zero or fewer.
            if (daysLeft > 21)
            {
                description = ResourceStringDecryptor.Decrypt("", 57433) + currentPeriod +
                              ResourceStringDecryptor.Decrypt("", 63731) + tryPeriod +
                              ResourceStringDecryptor.Decrypt("", 60364);
            }
            else
            {
                string daysText;

                if (daysLeft > 1)
                    daysText = ResourceStringDecryptor.Decrypt("", 63638) + daysLeft + ResourceStringDecryptor.Decrypt("", 62530);
                else if (daysLeft == 1)
                    daysText = ResourceStringDecryptor.Decrypt("", 59916);
                else
                    daysText = ResourceStringDecryptor.Decrypt("", 61032);
                
                description = ResourceStringDecryptor.Decrypt("", 57433) + currentPeriod +
                              ResourceStringDecryptor.Decrypt("", 63731) + tryPeriod +
                              ResourceStringDecryptor.Decrypt("", 57452) + daysText +
                              ResourceStringDecryptor.Decrypt("", 60737);
            }
            
            description += ResourceStringDecryptor.Decrypt("", 61276);
        }
        else
        {
            // A limit of DateTime.MaxValue skips the day count entirely and uses one fixed text
            // after WindowDesign.
            description = WindowDesign + ResourceStringDecryptor.Decrypt("", 57413);
        }
        
        // isDayLeft is a constant false, so this always picks AccentColor and a five-second
        // lifetime.
        backgroundColor = (isDayLeft) ? WarningColor : AccentColor;
        showMessageTimeSpan = (isDayLeft) ? TimeSpan.FromSeconds(8) : TimeSpan.FromSeconds(5);

        ShowNotification(WindowDesign + ResourceStringDecryptor.Decrypt("", 59316), description,
            backgroundColor, TextColor, showMessageTimeSpan, 540, ResourceStringDecryptor.Decrypt("", 61968), false, false);
    }
    
    public static void ShowNotification(string title, string message, Color4 backgroundColor, Color4 textColor, TimeSpan closeAfter, float minWidth = 580,
        string okButtonText = "OK", bool isWarning = false, bool isSticky = false) {
        // An empty message throws ArgumentNullException, just as a null one does.
        if (string.IsNullOrEmpty(message))
            throw new ArgumentNullException(ResourceStringDecryptor.Decrypt("", 60323));
        
        if (title == null)
            title = "";
        
        // A null or empty title makes the background transparent, whatever color was passed in.
        if (title == "")
            backgroundColor = Color4.Transparent;
        
        // The previous Details list is replaced wholesale, so only the latest notification is
        // kept. minWidth and isWarning are boxed as object.
        Details = new List<KeyValuePair<string, object>> {
            new(ResourceStringDecryptor.Decrypt("", 59652), title),
            new(ResourceStringDecryptor.Decrypt("", 57633), message),
            new(ResourceStringDecryptor.Decrypt("", 63002), backgroundColor),
            new(ResourceStringDecryptor.Decrypt("", 62353), textColor),
            new(ResourceStringDecryptor.Decrypt("", 57890), minWidth),
            new(ResourceStringDecryptor.Decrypt("", 62958), okButtonText),
            new(ResourceStringDecryptor.Decrypt("", 61908), isWarning)
        };

        IsSticky = isSticky;

        // The MaxValue case is handled separately because adding TimeSpan.MaxValue to DateTime.Now
        // would throw ArgumentOutOfRangeException.
        if (closeAfter != TimeSpan.MaxValue) {
            var now = DateTime.Now;
            ExpiresAt = now.Add(closeAfter);
        }
        else
            ExpiresAt = DateTime.MaxValue;
    }

    /// <summary>
    /// Returns true only if a notification was active, then clears it and moves ExpiresAt to
    /// MinValue so it counts as already past. IsSticky is cleared in either case.
    /// </summary>
    public static bool Dismiss()
    {
        var isShowing = false;

        if (Details != null)
        {
            Details = null;
            ExpiresAt = DateTime.MinValue;
            isShowing = true;
        }
        
        IsSticky = false;
        
        return isShowing;
    }
}
