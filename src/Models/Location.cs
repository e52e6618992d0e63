// The app's Location, not Microsoft.Maui.Devices.Sensors.Location, wherever the name stands alone.
global using Location = NortaVan.Models.Location;

using NortaVan.Helpers;

namespace NortaVan.Models
{
    // موقع بيئي (Locations)
    public class Location
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string? NameKu { get; set; }
        public string? NameEn { get; set; }
        public string Address { get; set; }
        public string? AddressKu { get; set; }
        public string? AddressEn { get; set; }
        public string WorkingHours { get; set; }
        public string Description { get; set; }
        public string? DescriptionKu { get; set; }
        public string? DescriptionEn { get; set; }
        /// <summary>
        /// Keeps the pin emoji unless the incoming data sets another value.
        /// </summary>
        public string LocationIcon { get; set; } = "📍";
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string GoogleMapsUrl { get; set; }
        /// <summary>
        /// Null means no active flag was sent, which is not the same as false.
        /// </summary>
        public bool? IsActive { get; set; }

        // النصوص بلغة التطبيق، والعربي حين لا توجد ترجمة
        public string DisplayName => Tr.L(Name, NameKu ?? Name, NameEn ?? Name);
        /// <summary>
        /// Falls back per language to the Arabic address in the same way as the name.
        /// </summary>
        public string DisplayAddress => Tr.L(Address, AddressKu ?? Address, AddressEn ?? Address);
        /// <summary>
        /// Working hours have no translated variants, so every language shows the stored text.
        /// </summary>
        public string DisplayWorkingHours => WorkingHours;
        public string DisplayDescription => Tr.L(Description, DescriptionKu ?? Description, DescriptionEn ?? Description);

        /// <summary>
        /// Both coordinates must be present; a location with only a latitude counts as having none,
        /// so map code can read both values without further null checks.
        /// </summary>
        public bool HasCoordinates => Latitude.HasValue && Longitude.HasValue;
    }
}
