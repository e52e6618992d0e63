// Stands in for the user's hands at the phone's NFC reader and camera: "nfc ID" holds a tag to the
// reader (stubs/Nfc), "nfcreader off|on|none" switches it off or on or takes it away, "scan TEXT" puts a QR code holding TEXT before the camera view on the page shown
// (stubs/ZXing.Net.Maui).
using System.Runtime.CompilerServices;
using NortaVan.Stubs.Nfc;
using ZXing.Net.Maui.Controls;

namespace NortaVan.Host;

internal static class PassportDevices
{
    [ModuleInitializer]
    internal static void Register()
    {
        HeadlessApp.Commands["nfc"] = (host, id) =>
        {
            if (id.Length == 0) throw new InvalidOperationException("nfc: which tag? (nfc ID)");
            host.Print("nfc: " + id);
            if (!NfcReader.Default.Hold(id)) host.Print("nfc: nothing is reading; the tag was not read");
        };
        HeadlessApp.Commands["nfcreader"] = (host, state) =>
        {
            var reader = NfcReader.Default;
            (reader.IsSupported, reader.IsEnabled) = state.ToLowerInvariant() switch
            {
                "on" => (true, true),
                "off" => (true, false),
                "none" => (false, false),
                _ => throw new InvalidOperationException("nfcreader: off, on or none?"),
            };
            host.Print("nfcreader: " + state);
        };
        HeadlessApp.Commands["scan"] = (host, text) => Scan(host, text);
    }

    /// <summary>The camera view on the page shown sees a QR code holding <paramref name="text"/>.</summary>
    public static void Scan(HeadlessApp host, string text) => host.Run(() =>
    {
        var page = host.CurrentPage ?? throw new InvalidOperationException("scan: no page shown");
        var camera = page.GetVisualTreeDescendants().OfType<CameraBarcodeReaderView>().FirstOrDefault(c => c.IsVisible)
            ?? throw new InvalidOperationException("scan: no camera on " + page.GetType().Name);
        host.Print("scan: " + text);
        if (!camera.See(text)) host.Print("scan: the camera is not detecting");
    });
}
