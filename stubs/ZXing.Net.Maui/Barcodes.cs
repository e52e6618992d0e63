// Stands in for ZXing.Net.Maui: the reader options, the formats and what a camera detection reports.
namespace ZXing.Net.Maui;

[Flags]
public enum BarcodeFormat
{
    None = 0,
    QrCode = 1,
}

public class BarcodeReaderOptions
{
    public BarcodeFormat Formats { get; set; } = BarcodeFormat.QrCode;
    public bool AutoRotate { get; set; }
    public bool Multiple { get; set; }
}

public class BarcodeResult
{
    public BarcodeResult(string value, BarcodeFormat format)
    {
        Value = value;
        Format = format;
    }

    public string Value { get; }
    public BarcodeFormat Format { get; }
}

public class BarcodeDetectionEventArgs : EventArgs
{
    public BarcodeDetectionEventArgs(BarcodeResult[] results) => Results = results;

    public BarcodeResult[] Results { get; }
}
