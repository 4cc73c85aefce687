/*
 * A phone number in Contact, with its Use kept as text.
 */
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class Telephone
{
    [XmlElement]
    public string Use { get; set; }

    [XmlElement]
    public string Contact { get; set; }
}
