/*
 * Given name and surname as two separate child elements.
 */
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class PersonName
{
    [XmlElement]
    public string FirstName { get; set; }

    [XmlElement]
    public string Surname { get; set; }
}
