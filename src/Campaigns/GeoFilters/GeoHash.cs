/*
 * Turns a geohash string into its longitude and latitude bounding box.
 */
using NetTopologySuite.Geometries;

namespace Campaign.Management.Campaigns.GeoFilters;

/// <summary>
/// Geohash cells: base32 characters of interleaved bits, longitude first.
/// </summary>
internal static class GeoHash
{
    public const string Base32 = "0123456789bcdefghjkmnpqrstuvwxyz";

    public static Envelope Decode(string hash)
    {
        double minLon = -180, maxLon = 180, minLat = -90, maxLat = 90;
        var isLon = true;
        foreach (var c in hash)
        {
            var bits = Base32.IndexOf(c);
            // Each character gives five bits, high bit first, that halve the longitude and
            // latitude ranges in turn, with a 1 keeping the upper half. For example, "s" (index
            // 24, bits 11000) gives longitude 0 to 45 and latitude 0 to 45.
            for (var i = 4; i >= 0; i--)
            {
                var high = ((bits >> i) & 1) == 1;
                if (isLon)
                {
                    var mid = (minLon + maxLon) / 2;
                    if (high) minLon = mid; else maxLon = mid;
                }
                else
                {
                    var mid = (minLat + maxLat) / 2;
                    if (high) minLat = mid; else maxLat = mid;
                }
                isLon = !isLon;
            }
        }
        return new Envelope(minLon, maxLon, minLat, maxLat);
    }
}
