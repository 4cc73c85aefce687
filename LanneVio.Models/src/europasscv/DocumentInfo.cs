/*
 * Document metadata; both dates are kept as strings, so nothing here parses or formats them.
 */
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class DocumentInfo
{
    [XmlElement]
    public string CreationDate { get; set; }

    [XmlElement]
    public string LastUpdateDate { get; set; }

    [XmlElement]
    public string Language { get; set; }
}
