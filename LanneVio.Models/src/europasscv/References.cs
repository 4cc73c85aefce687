/*
 * Holds Reference records, written as repeated Reference elements; the list starts out empty.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class References
{
    [XmlElement("Reference")]
    public List<Reference> Items { get; set; } = new List<Reference>();
}
