/*
 * Personal data of the CV owner: name, contact details, demographics and photo, each a nested
 * element that may be null.
 */
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class Identification
{
    [XmlElement]
    public PersonName PersonName { get; set; }

    [XmlElement]
    public ContactInfo ContactInfo { get; set; }

    [XmlElement]
    public Demographics Demographics { get; set; }

    [XmlElement]
    public Photo Photo { get; set; }
}
