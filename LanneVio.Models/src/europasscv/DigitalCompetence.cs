/*
 * Holds five digital competence areas as plain strings; XmlSerializer does not check their values,
 * so any text round-trips unchanged.
 */
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class DigitalCompetence
{
    [XmlElement]
    public string InformationProcessing { get; set; }

    [XmlElement]
    public string Communication { get; set; }

    [XmlElement]
    public string ContentCreation { get; set; }

    [XmlElement]
    public string Safety { get; set; }

    [XmlElement]
    public string ProblemSolving { get; set; }
}
