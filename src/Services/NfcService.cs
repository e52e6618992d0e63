using NortaVan.Stubs.Nfc;

namespace NortaVan.Services
{
    // قارئ NFC في الهاتف: يقرأ رقم الجواز الذكي (مثل NFC001) عند تقريبه من الهاتف.
    // Without a phone the reader is the stand-in in stubs/Nfc; on Android it would be the NfcAdapter.
    public class NfcService : IDisposable
    {
        private readonly NfcReader _reader = NfcReader.Default;
        private CancellationTokenSource? _readCts;

        public bool IsNfcSupported() => _reader.IsSupported;

        public bool IsNfcEnabled() => _reader.IsEnabled;

        /// <summary>
        /// Waits for a passport to be held to the phone and returns its number; TimeoutException
        /// when none comes within timeoutSeconds. StopReading ends the wait.
        /// </summary>
        public async Task<string> StartReadingAsync(int timeoutSeconds)
        {
            StopReading();
            var cts = _readCts = new CancellationTokenSource();
            try
            {
                var tagId = await _reader.ReadAsync(TimeSpan.FromSeconds(timeoutSeconds), cts.Token);
                LoggingService.LogInfo($"NFC: {tagId}");
                return tagId;
            }
            finally
            {
                if (_readCts == cts) _readCts = null;
                cts.Dispose();
            }
        }

        public void StopReading()
        {
            try { _readCts?.Cancel(); } catch (ObjectDisposedException) { }
            _readCts = null;
        }

        public Task OpenNfcSettingsAsync()
        {
            _reader.OpenSettings();
            return Task.CompletedTask;
        }

        // الصفحة قد تستعمل الخدمة بعد Dispose، فلا يُغلق إلا القراءة الجارية
        public void Dispose() => StopReading();
    }
}
