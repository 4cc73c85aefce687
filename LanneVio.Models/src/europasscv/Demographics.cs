/*
 * Birthdate and gender stay raw text, and nationalities are nested inside a list wrapper element.
 */
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class Demographics
{
    [XmlElement]
    public string Birthdate { get; set; }

    [XmlElement]
    public string Gender { get; set; }

    [XmlElement]
    public NationalityList NationalityList { get; set; }
}
