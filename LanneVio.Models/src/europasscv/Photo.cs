/*
 * Pairs a MIME type with the image Data, both kept as strings.
 */
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class Photo
{
    [XmlElement]
    public string MimeType { get; set; }

    [XmlElement]
    public string Data { get; set; }
}
