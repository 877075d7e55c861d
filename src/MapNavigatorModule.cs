/*
 * Registers the map navigator's services with Autofac and supplies site location data for the
 * active model. The tile provider is a single shared instance, and once the container is built it
 * is also published as a lazily resolved static default. The location provider reads the CAD site
 * location of the active document and falls back to IP geolocation when asked. It then
 * reverse-geocodes the point in the active UI language.
 */
using Autofac;
using Avalonia.Markup.Xaml.Styling;
using Eltador.Cad.SiteLocations;
using Eltador.Maps;
using Eltador.Network;
using Eltador.Renderer;
using Eltador.SiteContext;
using Eltador.SiteContext.Geocoding;
using Eltador.SiteContext.ModelLocation;
using System;
using System.Threading.Tasks;

namespace Eltador
{
    public class MapNavigatorModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<MapTileProvider>().AsSelf().AsImplementedInterfaces().SingleInstance();
            // The Lazy defers resolving the provider until MapTileProvider.Default is first read.
            builder.RegisterBuildCallback(c => MapTileProvider.SetDefault(c.Resolve<Lazy<MapTileProvider>>()));

            // No lifetime is given, so Autofac creates a new instance on each resolve.
            builder.RegisterType<ModelLocationDataProvider>().As<IModelLocationDataProvider>();

            // Registers the navigator's theme resource dictionary as an instance, loaded from the
            // assembly's avares resources.
            builder.RegisterInstance(new ResourceInclude((Uri)null)
            {
                Source = new Uri("avares://Eltador.MapNavigator/MapNavigator/MapNavigatorThemes.axaml")
            });
        }
    }


    public sealed class ModelLocationDataProvider : IModelLocationDataProvider
    {
        private readonly ICadSiteLocations _cadSiteLocationProvider;
        private readonly IPGeoloactionClient _ipGeolocationClient;
        private readonly IGeocodingClient _geocodingClient;
        private readonly IRendererActiveDocumentObserver _rendererActiveDocumentObserver;
        private readonly EltadorSettings.Localization.ILanguagesProvider _languagesProvider;

        public ModelLocationDataProvider(
            ICadSiteLocations cadSiteLocationProvider,
            IPGeoloactionClient ipGeolocationClient,
            IGeocodingClient geocodingClient,
            IRendererActiveDocumentObserver rendererActiveDocumentObserver,
            EltadorSettings.Localization.ILanguagesProvider languagesProvider)
        {
            _cadSiteLocationProvider = cadSiteLocationProvider;
            _ipGeolocationClient = ipGeolocationClient;
            _geocodingClient = geocodingClient;
            _rendererActiveDocumentObserver = rendererActiveDocumentObserver;
            _languagesProvider = languagesProvider;
        }

        /// <summary>
        /// Returns null when the document gives no usable point and fallbackToIp is false. North
        /// angle and elevation stay 0 unless the document is accessible. Elevation is still read
        /// from the site when its geolocation is missing, and an IP-based point then keeps a north
        /// angle of 0.
        /// </summary>
        public async Task<ModelLocationData> GetModelLocationDataAsync(bool fallbackToIp)
        {
            GeocodingPoint? geocodingPoint = null;
            var northAngle = 0d;
            var elevation = 0d;

            if(_rendererActiveDocumentObserver.IsSourceAccessible == true)
            {
                var siteLocation = await _cadSiteLocationProvider.GetSiteLocationAsync(_rendererActiveDocumentObserver.Source!);
                var geoLocation = siteLocation.GeoLocation;

                // A latitude and longitude that are both 0 count as unset. The site coordinates
                // are in radians and are converted to degrees here.
                if (geoLocation != null && (geoLocation.Latitude != 0 || geoLocation.Longitude != 0))
                {
                    var lat = Calculator.RadianToDegree(geoLocation.Latitude);
                    var lon = Calculator.RadianToDegree(geoLocation.Longitude);
                    geocodingPoint = new GeocodingPoint(lat, lon);

                    northAngle = geoLocation.NorthAngle;
                }

                elevation = siteLocation.Elevation;
            }

            if(geocodingPoint == null)
            {
                
                if(!fallbackToIp)
                {
                    return null;
                }

                var ipGeolocation = await _ipGeolocationClient.GetGeolocationFromIpAsync();
                geocodingPoint = new GeocodingPoint(ipGeolocation.Latitude, ipGeolocation.Longitude);
            }

            // Only the address from the reverse-geocoding result is kept; the point itself comes
            // from the document or the IP lookup.
            var geocodingResult = await _geocodingClient.GetLocationDataAsync(geocodingPoint.Value, _languagesProvider.ActiveLanguage);
            return new ModelLocationData
                       {
                           GeoLocationAddress = new GeoLocationAddress
                                                    {
                                                        GeoLocation = geocodingPoint.Value,
                                                        Address = geocodingResult.Address
                                                    },
                           NorthAngle = northAngle,
                           Elevation = elevation,
                       };
        }
    }
}
