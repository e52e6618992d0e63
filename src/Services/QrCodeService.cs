using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NortaVan.Helpers;

namespace NortaVan.Services
{
    // رمز QR لدخول طفل آخر: يُنشأ ويُوقَّع على الهاتف نفسه، ويصلح لبضع دقائق فقط.
    // The code is Base64 of {"d":{"t":"l","n":nfcId,"x":expiry (Unix seconds)},"s":signature}, the
    // app's signed-QR layout ("d" data, "s" signature), with the type "l" (login); the signature is
    // HMAC-SHA256 over the nfcId and the expiry with the app's key.
    public class QrCodeService
    {
        private const string SigningKey = "NortaVan-passport-qr-2024-7f3c9a51e2b84d06";
        public static readonly TimeSpan Validity = TimeSpan.FromMinutes(5);

        private readonly TimeProvider _clock;

        public QrCodeService() : this(TimeProvider.System) { }

        public QrCodeService(TimeProvider clock) => _clock = clock;

        public string GenerateSecureQrCode(string nfcId)
        {
            // rounded up to the next second
            var expiry = _clock.GetUtcNow().Add(Validity).ToUnixTimeSeconds() + 1;
            var json = JsonSerializer.Serialize(new
            {
                d = new { t = "l", n = nfcId, x = expiry },
                s = Sign(nfcId, expiry)
            });
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        }

        /// <summary>The time left before the code expires; zero when expired or unreadable.</summary>
        public TimeSpan GetRemainingValidity(string qrData)
        {
            try
            {
                var (_, expiry, _) = Read(qrData, includeOldFormat: true);
                // whole seconds, rounded up as the expiry is
                var left = Math.Ceiling((DateTimeOffset.FromUnixTimeSeconds(expiry) - _clock.GetUtcNow()).TotalSeconds);
                return left > 0 ? TimeSpan.FromSeconds(left) : TimeSpan.Zero;
            }
            catch
            {
                return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// The passport number a valid login code carries; throws with a message for the user when
        /// the code is not a login code, was altered or has expired. The old format is the same code
        /// as plain JSON, without the Base64 wrapping. The same code serves a child logging in on
        /// this phone and a code made here for another child.
        /// </summary>
        public string? ValidateAndExtractNfcId(string qrData, bool includeOldFormat = true, bool isForOtherChild = true)
        {
            var (nfcId, expiry, signature) = Read(qrData, includeOldFormat);

            var expected = Convert.FromHexString(Sign(nfcId, expiry));
            byte[] given;
            try { given = Convert.FromHexString(signature); } catch (FormatException) { given = []; }
            if (!CryptographicOperations.FixedTimeEquals(expected, given))
                throw new Exception(Tr.L("رمز QR غير صالح أو تم التلاعب به", "کۆدی QR نادروستە یان دەستکاری کراوە", "The QR code is invalid or has been altered"));

            if (_clock.GetUtcNow().ToUnixTimeSeconds() >= expiry)
                throw new Exception(Tr.L("انتهت صلاحية رمز QR، اطلب رمزاً جديداً", "ماوەی کۆدی QR بەسەرچووە، داوای کۆدێکی نوێ بکە", "The QR code has expired; ask for a new one"));

            return nfcId;
        }

        private static (string NfcId, long Expiry, string Signature) Read(string qrData, bool includeOldFormat)
        {
            try
            {
                var text = qrData.Trim();
                if (!text.StartsWith("{"))
                    text = Encoding.UTF8.GetString(Convert.FromBase64String(text));
                else if (!includeOldFormat)
                    throw new FormatException();

                var root = JsonDocument.Parse(text).RootElement;
                var d = root.GetProperty("d");
                if (d.GetProperty("t").GetString() != "l") throw new FormatException();
                return (d.GetProperty("n").GetString()!, d.GetProperty("x").GetInt64(), root.GetProperty("s").GetString()!);
            }
            catch (Exception)
            {
                throw new Exception(Tr.L("هذا ليس رمز دخول صالحاً", "ئەمە کۆدی چوونەژوورەوەی دروست نییە", "This is not a valid login code"));
            }
        }

        private static string Sign(string nfcId, long expiry)
        {
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(SigningKey));
            return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{nfcId}|{expiry}")));
        }
    }
}
