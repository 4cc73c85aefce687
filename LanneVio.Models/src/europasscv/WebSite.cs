/*
 * Wraps a web address as the text of a Contact element.
 */
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class WebSite
{
    [XmlElement]
    public string Contact { get; set; }
}
