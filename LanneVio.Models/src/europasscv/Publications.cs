/*
 * Holds Publication records; XmlSerializer maps each item to its own Publication element.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class Publications
{
    [XmlElement("Publication")]
    public List<Publication> Items { get; set; } = new List<Publication>();
}
