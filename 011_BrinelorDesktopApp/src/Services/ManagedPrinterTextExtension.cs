/*
 * Produces localized connection text for a managed printer in XAML. ManagedPrinterPresentation
 * derives the text from the device's local and remote reachability flags and its local connection
 * kind. The markup extension binds the data context together with the text source's LanguageCode,
 * and its converter calls the helper for the chosen field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.Services;

internal static class ManagedPrinterPresentation
{
    /// <summary>
    /// Any local connection kind other than Usb is reported as LAN-available.
    /// </summary>
    internal static string LocalAvailability(ManagedPrinterDevice device,IDesktopLocalizationService texts)=>
        texts[device.LocalConnectionKind==PrinterLocalConnectionKind.Usb?"Device.UsbAvailable":"Device.LanAvailable"];

    internal static string ConnectionSummary(ManagedPrinterDevice device,IDesktopLocalizationService texts)
    {
        // Without a local route the text only says remote or offline, and no endpoint details
        // appear.
        if(!device.IsLocalReachable)
        {
            return texts[device.IsRemoteOnline?"Device.ConnectionRemote":"Device.ConnectionOffline"];
        }

        // USB shows the endpoint. LAN prefers the IP address and uses the endpoint only when the
        // address is null.
        var local=device.LocalConnectionKind==PrinterLocalConnectionKind.Usb
            ?texts.Format("Device.ConnectionUsb",device.LocalEndpoint)
            :texts.Format("Device.ConnectionLan",device.LocalIpAddress??device.LocalEndpoint);

        // When both routes work, the local text is nested inside the "both" format, so a
        // USB-plus-remote printer shows the USB text wrapped in that template.
        return device.IsRemoteOnline
            ?texts.Format("Device.ConnectionBoth",local)
            :local;
    }
}

/// <summary>
/// Binds managed-printer presentation fields so that the values follow the
/// active desktop language.
/// </summary>
public sealed class ManagedPrinterTextExtension:MarkupExtension
{
    private readonly string _kind;

    public ManagedPrinterTextExtension(string kind)
    {
        // Only the two field names are accepted; any other value throws when the extension is
        // constructed.
        if(kind is not("ConnectionSummary" or "LocalAvailability"))
        {
            throw new System.ArgumentException("Unsupported printer presentation field.",nameof(kind));
        }
        _kind=kind;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var texts=ControlLanguageSubscription.ResolveTexts();
        // Binds "." directly, so the data context itself must be the device; unlike the job
        // extension, there is no Path option.
        return new MultiBinding
        {
            Mode=BindingMode.OneWay,
            Converter=new PrinterTextConverter(texts,_kind),
            Bindings={new Binding("."),new Binding("LanguageCode"){Source=texts}}
        };
    }

    private sealed class PrinterTextConverter(IDesktopLocalizationService texts,string kind):IMultiValueConverter
    {
        public object Convert(IList<object?> values,System.Type targetType,object? parameter,CultureInfo culture)
        {
            // Returns an empty string until the context is a ManagedPrinterDevice and LanguageCode
            // has a string value.
            if(values.Count!=2||values[0] is not ManagedPrinterDevice device||values[1] is not string)
            {
                return string.Empty;
            }
            return kind=="ConnectionSummary"
                ?ManagedPrinterPresentation.ConnectionSummary(device,texts)
                :ManagedPrinterPresentation.LocalAvailability(device,texts);
        }
    }
}
