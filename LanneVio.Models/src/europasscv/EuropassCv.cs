/*
 * Root of the Europass CV object graph that XmlSerializer reads and writes, with one child element
 * per property.
 */
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

/// <summary>
/// When deserializing, the root element must be named Europass in this namespace, or XmlSerializer
/// throws.
/// </summary>
[XmlRoot("Europass", Namespace = "http://europass.cedefop.europa.eu/Europass")]
public sealed class EuropassCv
{
    [XmlElement]
    public DocumentInfo DocumentInfo { get; set; }

    [XmlElement]
    public Identification Identification { get; set; }

    [XmlElement]
    public Headline Headline { get; set; }

    [XmlElement]
    public WorkExperienceList WorkExperienceList { get; set; }

    [XmlElement]
    public EducationList EducationList { get; set; }

    [XmlElement]
    public Skills Skills { get; set; }

    [XmlElement]
    public AdditionalInformation AdditionalInformation { get; set; }
}
