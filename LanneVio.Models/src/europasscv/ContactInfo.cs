/*
 * Collects address, telephone, email and website entries, each serialized as a child element named
 * after its property.
 */
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class ContactInfo
{
    [XmlElement]
    public Address Address { get; set; }

    [XmlElement]
    public Telephone Telephone { get; set; }

    [XmlElement]
    public Email Email { get; set; }

    [XmlElement]
    public WebSite WebSite { get; set; }
}
