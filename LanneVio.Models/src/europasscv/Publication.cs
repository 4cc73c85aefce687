/*
 * A publication entry; Year is a string, so non-numeric text is accepted and round-trips
 * unchanged.
 */
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class Publication
{
    [XmlElement]
    public string Title { get; set; }

    [XmlElement]
    public string Year { get; set; }

    [XmlElement]
    public string Publisher { get; set; }
}
