/*
 * Describes one home-screen menu entry: its title, icon file, background colour string and the
 * name of its action.
 */
namespace NortaVan.Models
{
    // عنصر في قائمة الصفحة الرئيسية
    public class MenuItemModel
    {
        public string Title { get; set; }
        public string IconSource { get; set; }
        public string BackgroundColor { get; set; }
        public string ActionName { get; set; }
    }
}
