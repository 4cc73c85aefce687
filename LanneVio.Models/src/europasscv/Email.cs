/*
 * Wraps an email address as the text of a Contact element.
 */
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class Email
{
    [XmlElement]
    public string Contact { get; set; }
}
