/*
 * Reusable wrapper that puts a skill's free text inside a Description element.
 */
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class SkillText
{
    [XmlElement]
    public string Description { get; set; }
}
