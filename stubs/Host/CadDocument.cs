// Stand-in for the host's CAD system: the site location and the model's footprint are read from a
// small JSON document (latitude and longitude in radians, north angle in degrees, elevation in
// metres, footprint polygons of [x, z] points in metres).
using Eltador.Cad.SiteLocations;
using Eltador.ViewModels.SiteContext;
using GlmSharp;
using System.Collections;
using System.Text.Json;

namespace Eltador.Host.Stubs;

public class CadDocument
{
    public double Latitude { get; set; }

    public double Longitude { get; set; }

    public double NorthAngle { get; set; }

    public double Elevation { get; set; }

    public List<List<float[]>> Outlines { get; set; } = new();

    public static async Task<CadDocument> ReadAsync(string path)
    {
        await using var stream = File.OpenRead(path);
        return (await JsonSerializer.DeserializeAsync<CadDocument>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web)))!;
    }
}

/// <summary>
/// The CAD site location of a document.
/// </summary>
public class CadDocumentSiteLocations : ICadSiteLocations
{
    public async Task<SiteLocation> GetSiteLocationAsync(string source)
    {
        var document = await CadDocument.ReadAsync(source);
        return new SiteLocation
        {
            GeoLocation = new GeoLocation { Latitude = document.Latitude, Longitude = document.Longitude, NorthAngle = document.NorthAngle },
            Elevation = document.Elevation
        };
    }
}

/// <summary>
/// The footprint polygons of a document, with the box around their points.
/// </summary>
public class CadDocumentOutlines : ICadModelOutlines
{
    private readonly List<IReadOnlyList<vec2>> _outlines;

    public CadDocumentOutlines(CadDocument document)
    {
        _outlines = document.Outlines.Select(o => (IReadOnlyList<vec2>)o.Select(p => new vec2(p[0], p[1])).ToList()).ToList();
        var points = _outlines.SelectMany(o => o).DefaultIfEmpty().ToList();
        Bounds = (new vec3(points.Min(p => p.x), 0, points.Min(p => p.y)), new vec3(points.Max(p => p.x), 0, points.Max(p => p.y)));
    }

    public (vec3 Min, vec3 Max) Bounds { get; }

    public IEnumerator<IReadOnlyList<vec2>> GetEnumerator() => _outlines.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
