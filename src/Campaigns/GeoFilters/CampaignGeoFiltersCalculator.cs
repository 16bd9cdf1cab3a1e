/*
 * Turns the feature geometry of a filter into a sorted list of geohash strings, doing the work on
 * the thread pool. Valid non-empty geometries are merged and prepared once. Cover then walks the
 * geohash tree depth first, and when the cover grows too large, Calculate retries one character
 * shorter.
 */
using Campaign.Management.Campaigns.GeoFilters.Dto;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Prepared;
using NetTopologySuite.Operation.Union;

namespace Campaign.Management.Campaigns.GeoFilters;

/// <summary>
/// Covers the filter's geometry with geohash cells: whole interior cells stay as short as they can, boundary
/// cells have the full precision. Too many cells lower the precision by one. Pure CPU work, no storage.
/// </summary>
public class CampaignGeoFiltersCalculator : ICampaignGeoFiltersCalculator
{
    /// <summary>
    /// The longest hash length tried first; each retry shortens it by one.
    /// </summary>
    private const int Precision = 6;
    /// <summary>
    /// A cover that passes this count, that is 20001 cells, is abandoned.
    /// </summary>
    private const int MaxCells = 20000;
    private static readonly GeometryFactory Factory = new();

    public Task<CampaignGeoFiltersHashes> GetCampaignGeoFiltersHashes(CampaignGeoFilterInput filter) =>
        Task.Run(() => Calculate(filter.Geometry));

    private static CampaignGeoFiltersHashes Calculate(FeatureCollection? geometry)
    {
        // Null and empty geometries are dropped, and invalid ones are repaired with Buffer(0) so
        // the union gets valid input.
        var geometries = geometry?
            .Select(f => f.Geometry)
            .Where(g => g is { IsEmpty: false })
            .Select(g => g.IsValid ? g : g.Buffer(0))
            .ToArray() ?? [];
        // With no usable geometry, the result has no cells and a zero count.
        if (geometries.Length == 0)
        {
            return new CampaignGeoFiltersHashes([], 0);
        }

        var area = PreparedGeometryFactory.Prepare(UnaryUnionOp.Union(geometries));
        // The loop needs no lower bound: at length 1 there are at most 32 cells.
        for (var precision = Precision; ; precision--)
        {
            var cells = Cover(area, precision);
            if (cells != null)
            {
                // Cells shorter than the final precision are interior cells kept whole.
                return new CampaignGeoFiltersHashes(cells.Order(StringComparer.Ordinal).ToArray(), cells.Count(c => c.Length < precision));
            }
        }
    }

    private static List<string>? Cover(IPreparedGeometry area, int precision)
    {
        var cells = new List<string>();
        var pending = new Stack<string>(GeoHash.Base32.Select(c => c.ToString()));
        while (pending.TryPop(out var hash))
        {
            var cell = Factory.ToGeometry(GeoHash.Decode(hash));
            if (!area.Intersects(cell))
            {
                continue;
            }
            // A cell lying fully inside the area stops early. For example, an interior
            // three-character cell stays one entry instead of 32^3 = 32768 six-character cells.
            if (hash.Length == precision || area.Covers(cell))
            {
                cells.Add(hash);
                if (cells.Count > MaxCells)
                {
                    return null;
                }
                continue;
            }
            foreach (var c in GeoHash.Base32)
            {
                pending.Push(hash + c);
            }
        }
        return cells;
    }
}
