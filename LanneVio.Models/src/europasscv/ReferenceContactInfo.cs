/*
 * Contact details for a reference, limited to a single Email element.
 */
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class ReferenceContactInfo
{
    [XmlElement]
    public Email Email { get; set; }
}
