// Stands in for ZXing.Net.Maui.Controls: the camera view that reports the codes it sees, and the view
// that shows a value as a barcode. There is no camera here: See(text) is what the camera sees.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace ZXing.Net.Maui.Controls;

public class CameraBarcodeReaderView : View
{
    public static readonly BindableProperty OptionsProperty =
        BindableProperty.Create(nameof(Options), typeof(BarcodeReaderOptions), typeof(CameraBarcodeReaderView),
            defaultValueCreator: _ => new BarcodeReaderOptions());

    public static readonly BindableProperty IsDetectingProperty =
        BindableProperty.Create(nameof(IsDetecting), typeof(bool), typeof(CameraBarcodeReaderView), true);

    public BarcodeReaderOptions Options
    {
        get => (BarcodeReaderOptions)GetValue(OptionsProperty);
        set => SetValue(OptionsProperty, value);
    }

    public bool IsDetecting
    {
        get => (bool)GetValue(IsDetectingProperty);
        set => SetValue(IsDetectingProperty, value);
    }

    public event EventHandler<BarcodeDetectionEventArgs>? BarcodesDetected;

    /// <summary>
    /// The camera sees a QR code holding this text: reported while detecting QR codes, ignored
    /// otherwise. Returns whether it was reported.
    /// </summary>
    public bool See(string text)
    {
        if (!IsDetecting || !Options.Formats.HasFlag(BarcodeFormat.QrCode)) return false;
        BarcodesDetected?.Invoke(this, new BarcodeDetectionEventArgs([new BarcodeResult(text, BarcodeFormat.QrCode)]));
        return true;
    }
}

public class BarcodeGeneratorView : View
{
    public static readonly BindableProperty ValueProperty =
        BindableProperty.Create(nameof(Value), typeof(string), typeof(BarcodeGeneratorView), null);

    public static readonly BindableProperty FormatProperty =
        BindableProperty.Create(nameof(Format), typeof(BarcodeFormat), typeof(BarcodeGeneratorView), BarcodeFormat.QrCode);

    public static readonly BindableProperty ForegroundColorProperty =
        BindableProperty.Create(nameof(ForegroundColor), typeof(Color), typeof(BarcodeGeneratorView), Colors.Black);

    public string? Value
    {
        get => (string?)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public BarcodeFormat Format
    {
        get => (BarcodeFormat)GetValue(FormatProperty);
        set => SetValue(FormatProperty, value);
    }

    public Color ForegroundColor
    {
        get => (Color)GetValue(ForegroundColorProperty);
        set => SetValue(ForegroundColorProperty, value);
    }
}
