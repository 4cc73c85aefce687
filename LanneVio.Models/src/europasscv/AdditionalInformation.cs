/*
 * Holds the publication, project and reference sections; a null section is left out when
 * serialized.
 */
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class AdditionalInformation
{
    [XmlElement]
    public Publications Publications { get; set; }

    [XmlElement]
    public Projects Projects { get; set; }

    [XmlElement]
    public References References { get; set; }
}
