// Replacement of the Nominatim.API package (NuGet does not serve it), written from its one caller,
// BelleVia's Web.DetectLocations: only the members it uses. It asks the real place search
// https://nominatim.openstreetmap.org/search (format=jsonv2) over HTTPS and maps the JSON.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Nominatim.API.Geocoders
{
    public class ForwardGeocoder
    {
        private const string Url = "https://nominatim.openstreetmap.org/search";

        public async Task<Models.GeocodeResponse[]> Geocode(Models.ForwardGeocodeRequest req)
        {
            var query = new List<string> { "q=" + System.Uri.EscapeDataString(req.queryString ?? ""), "format=jsonv2" };
            void Flag(string name, bool? value) { if (value.HasValue) query.Add(name + "=" + (value.Value ? "1" : "0")); }
            Flag("addressdetails", req.BreakdownAddressElements);
            Flag("extratags", req.ShowExtraTags);
            Flag("namedetails", req.ShowAlternativeNames);
            Flag("polygon_geojson", req.ShowGeoJSON);
            Flag("dedupe", req.DedupeResults);
            if (req.LimitResults.HasValue) query.Add("limit=" + req.LimitResults.Value);

            using var client = new HttpClient();
            // Nominatim's usage policy asks every client to name itself.
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Nominatim.API");
            string body = await client.GetStringAsync(Url + "?" + string.Join("&", query));
            // This stub maps only the coordinates, display name and country code, while the real
            // Nominatim.API response also holds fields such as the place ID and bounding box.
            return JArray.Parse(body).Select(p => new Models.GeocodeResponse
            {
                Latitude = double.Parse((string)p["lat"], CultureInfo.InvariantCulture),
                Longitude = double.Parse((string)p["lon"], CultureInfo.InvariantCulture),
                DisplayName = (string)p["display_name"],
                Address = new Models.AddressResult { CountryCode = (string)p["address"]?["country_code"] }
            }).ToArray();
        }
    }
}

namespace Nominatim.API.Models
{
    public class ForwardGeocodeRequest
    {
        public string queryString { get; set; }
        public int? LimitResults { get; set; }
        public bool? BreakdownAddressElements { get; set; }
        public bool? ShowExtraTags { get; set; }
        public bool? ShowAlternativeNames { get; set; }
        public bool? ShowGeoJSON { get; set; }
        public bool? DedupeResults { get; set; }
    }

    public class GeocodeResponse
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string DisplayName { get; set; }
        public AddressResult Address { get; set; }
    }

    public class AddressResult
    {
        public string CountryCode { get; set; }
    }
}
