/*
 * One job entry: period, job title, employer and main activities, with the dates and activities
 * kept as plain text.
 */
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class WorkExperience
{
    [XmlElement]
    public Period Period { get; set; }

    [XmlElement]
    public string JobTitle { get; set; }

    [XmlElement]
    public Employer Employer { get; set; }

    [XmlElement]
    public string MainActivities { get; set; }
}
