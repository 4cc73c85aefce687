/*
 * An organisation's name in a Name element, used by Education entries.
 */
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class Organisation
{
    [XmlElement]
    public string Name { get; set; }
}
