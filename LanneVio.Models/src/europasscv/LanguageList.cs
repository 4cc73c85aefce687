/*
 * A mother tongue plus zero or more ForeignLanguage elements, written as unwrapped siblings; the
 * list starts empty, not null.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class LanguageList
{
    [XmlElement]
    public MotherTongue MotherTongue { get; set; }

    [XmlElement("ForeignLanguage")]
    public List<ForeignLanguage> ForeignLanguage { get; set; } = new List<ForeignLanguage>();
}
