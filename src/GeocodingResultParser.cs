/*
 * Builds a one-line place label from a geocoded address; it returns false with a null label when
 * the address is null or names no place.
 */
using Eltador.SiteContext.Geocoding;
using System;
using System.Linq;

namespace Eltador
{
    public static class GeocodingResultParser
    {
        public static bool TryGetCityData(GeocodingAddress address, out string cityData)
        {
            cityData = null;
            if(address == null)
            {
                return false;
            }

            // City is preferred over town, and town over village. For example, postcode 1010 with
            // an empty city and the town "Baden" gives "1010 Baden".
            var placeName = new[] { address.City, address.Town, address.Village }.FirstOrDefault(x => !String.IsNullOrEmpty(x));
            if(String.IsNullOrEmpty(placeName))
            {
                return false;
            }

            if(!String.IsNullOrEmpty(address.Postcode))
            {
                cityData = $"{address.Postcode} {placeName}";
            }
            else
            {
                cityData = placeName;
            }
            return true;
        }
    }
}
