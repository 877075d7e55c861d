// Stand-in for the reverse geocoding web service: the nearest place of places.csv (name, kind,
// postcode, latitude, longitude) within a set distance; farther away the address has no place name.
using Eltador.SiteContext.Geocoding;
using System.Globalization;

namespace Eltador.Host.Stubs;

public class PlacesGeocodingClient : IGeocodingClient
{
    /// <summary>
    /// The farthest a place may be from the point to be named, in kilometres.
    /// </summary>
    public const double MaxDistance = 25;

    private readonly string _placesFile = Path.Combine(AppContext.BaseDirectory, "places.csv");

    public async Task<GeocodingResult> GetLocationDataAsync(GeocodingPoint point, string language)
    {
        var nearest = (await File.ReadAllLinesAsync(_placesFile))
            .Skip(1)
            .Select(line => line.Split(','))
            .Select(f => (Name: f[0], Kind: f[1], Postcode: f[2],
                Distance: DistanceKm(point, double.Parse(f[3], CultureInfo.InvariantCulture), double.Parse(f[4], CultureInfo.InvariantCulture))))
            .MinBy(p => p.Distance);

        var address = new GeocodingAddress();
        if(nearest.Name != null && nearest.Distance <= MaxDistance)
        {
            address.Postcode = nearest.Postcode;
            switch(nearest.Kind)
            {
                case "city": address.City = nearest.Name; break;
                case "town": address.Town = nearest.Name; break;
                default: address.Village = nearest.Name; break;
            }
        }

        return new GeocodingResult { Address = address };
    }

    private static double DistanceKm(GeocodingPoint point, double latitude, double longitude)
    {
        double Radians(double degrees) => degrees * Math.PI / 180;
        var a = Math.Pow(Math.Sin(Radians(latitude - point.Latitude) / 2), 2)
                + Math.Cos(Radians(point.Latitude)) * Math.Cos(Radians(latitude)) * Math.Pow(Math.Sin(Radians(longitude - point.Longitude) / 2), 2);
        return 2 * 6371 * Math.Asin(Math.Sqrt(a));
    }
}
