/*
 * Wraps a postal address as the text of one Contact element.
 */
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class Address
{
    [XmlElement]
    public string Contact { get; set; }
}
