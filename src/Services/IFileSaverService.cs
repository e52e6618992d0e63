namespace NortaVan.Services
{
    // حفظ الملفات من الصفحة الرئيسية؛ لا يُستدعى منه شيء بعد
    public interface IFileSaverService
    {
    }
}
