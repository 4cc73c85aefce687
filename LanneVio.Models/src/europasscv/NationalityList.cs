/*
 * Each nationality is written as a repeated Nationality element; the list starts empty rather than
 * null.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class NationalityList
{
    [XmlElement("Nationality")]
    public List<string> Nationality { get; set; } = new List<string>();
}
