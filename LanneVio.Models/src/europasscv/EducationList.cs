/*
 * Holds Education records, which XmlSerializer reads and writes as repeated Education child
 * elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class EducationList
{
    [XmlElement("Education")]
    public List<Education> Items { get; set; } = new List<Education>();
}
