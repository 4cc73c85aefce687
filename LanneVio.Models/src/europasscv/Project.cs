/*
 * A project's title and description, each as one child element.
 */
using System.Xml.Serialization;

namespace LanneVio.Models.europasscv;

public sealed class Project
{
    [XmlElement]
    public string Title { get; set; }

    [XmlElement]
    public string Description { get; set; }
}
