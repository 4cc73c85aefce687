/*
 * Three free-text skill areas share the SkillText wrapper, alongside digital competences and the
 * language list; each one serializes under its property name.
 */
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class Skills
{
    [XmlElement]
    public SkillText Communication { get; set; }

    [XmlElement]
    public SkillText Organisation { get; set; }

    [XmlElement]
    public SkillText JobRelated { get; set; }

    [XmlElement]
    public DigitalCompetence DigitalCompetence { get; set; }

    [XmlElement]
    public LanguageList LanguageList { get; set; }
}
