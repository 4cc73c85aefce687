/*
 * A reference person; Organisation here is plain text, and the contact details hold only an email.
 */
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class Reference
{
    [XmlElement]
    public string Name { get; set; }

    [XmlElement]
    public string Organisation { get; set; }

    [XmlElement]
    public ReferenceContactInfo ContactInfo { get; set; }
}
