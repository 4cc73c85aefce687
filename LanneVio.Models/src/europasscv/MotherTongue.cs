/*
 * Names the native language in a single Description element.
 */
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class MotherTongue
{
    [XmlElement]
    public string Description { get; set; }
}
