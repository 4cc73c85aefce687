/*
 * One foreign language with a description and five skill strings: listening, reading, spoken
 * interaction, spoken production and writing. Levels are stored as text and are not validated.
 */
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class ForeignLanguage
{
    [XmlElement]
    public string Description { get; set; }

    [XmlElement]
    public string Listening { get; set; }

    [XmlElement]
    public string Reading { get; set; }

    [XmlElement]
    public string SpokenInteraction { get; set; }

    [XmlElement]
    public string SpokenProduction { get; set; }

    [XmlElement]
    public string Writing { get; set; }
}
