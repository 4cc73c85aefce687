/*
 * One education entry: a Period with from and to text, an Organisation name, plus title, level and
 * field strings.
 */
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class Education
{
    [XmlElement]
    public Period Period { get; set; }

    [XmlElement]
    public string Title { get; set; }

    [XmlElement]
    public Organisation Organisation { get; set; }

    [XmlElement]
    public string Level { get; set; }

    [XmlElement]
    public string Field { get; set; }
}
