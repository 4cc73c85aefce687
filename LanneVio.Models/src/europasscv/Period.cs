/*
 * Start and end stored as free text; nothing enforces that From comes before To.
 */
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class Period
{
    [XmlElement]
    public string From { get; set; }

    [XmlElement]
    public string To { get; set; }
}
