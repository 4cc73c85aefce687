/*
 * Holds Project records, serialized as sibling Project elements with no extra list wrapper
 * element.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class Projects
{
    [XmlElement("Project")]
    public List<Project> Items { get; set; } = new List<Project>();
}
