/*
 * Holds one amenity search hit as five string properties, each defaulting to empty.
 */
namespace DallaDex.Panel;

public class AmenitySearchResult
{
    public string Name { get; set; } = "";
    public string Parent { get; set; } = "";
    public string System { get; set; } = "";
    public string Detail { get; set; } = "";
    public string LocationType { get; set; } = "";
}
