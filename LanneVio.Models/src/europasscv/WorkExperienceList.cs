/*
 * Holds WorkExperience records; XmlSerializer writes each one as a WorkExperience element, and the
 * list starts out empty.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class WorkExperienceList
{
    [XmlElement("WorkExperience")]
    public List<WorkExperience> Items { get; set; } = new List<WorkExperience>();
}
