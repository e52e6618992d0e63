/*
 * Plain data shapes for NFC card login and first-time account activation: the requests carry the
 * card's NfcId, and AuthResponse returns the user's id, name, points and optional profile and
 * session fields.
 */
namespace NortaVan.Models
{
    // ردّ تسجيل الدخول وتفعيل الحساب (Users/login-nfc و Users/activate-account)
    public class AuthResponse
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string NfcId { get; set; }
        public int CurrentPoints { get; set; }
        /// <summary>
        /// Nullable, so code that needs a session token must handle a reply without one.
        /// </summary>
        public string? SessionToken { get; set; }
        public string? Gender { get; set; }
        public string? Avatar { get; set; }
        public string? City { get; set; }
        public string? School { get; set; }
        public string? AvatarUrl { get; set; }
    }

    /// <summary>
    /// Repeats UserInfo's fields and adds NfcId to tie the new profile to the card.
    /// </summary>
    public class ActivateAccountRequest
    {
        public string NfcId { get; set; }
        public string Name { get; set; }
        public string School { get; set; }
        public string City { get; set; }
        public string Gender { get; set; }
        public string Avatar { get; set; }
    }

    public class NfcLoginRequest
    {
        public string NfcId { get; set; }
    }

    // بيانات الطفل عند التسجيل لأول مرة
    public class UserInfo
    {
        public string Name { get; set; }
        public string School { get; set; }
        public string City { get; set; }
        public string Gender { get; set; }
        public string Avatar { get; set; }
    }

    public class User
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int CurrentPoints { get; set; }
        /// <summary>
        /// Gender and AvatarUrl may be missing, unlike Name and CurrentPoints.
        /// </summary>
        public string? Gender { get; set; }
        public string? AvatarUrl { get; set; }
    }

    public class Nfc
    {
        public bool IsRegistered { get; set; }
    }
}
