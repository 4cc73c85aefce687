using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

/// <summary>
/// Employer name and sector, each written as its own child element.
/// </summary>
public sealed class Employer
{
    [XmlElement]
    public string Name { get; set; }

    [XmlElement]
    public string Sector { get; set; }
}
