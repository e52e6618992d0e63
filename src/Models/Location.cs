// The app's Location, not Microsoft.Maui.Devices.Sensors.Location, wherever the name stands alone.
global using Location = NortaVan.Models.Location;

namespace NortaVan.Models
{
    // موقع بيئي (Locations)
    public class Location
    {
        public string Name { get; set; }
        public bool? IsActive { get; set; }
    }
}
