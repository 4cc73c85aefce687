/*
 * A single Description element carrying the CV headline text.
 */
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class Headline
{
    [XmlElement]
    public string Description { get; set; }
}
