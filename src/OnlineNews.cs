/*
 * XML layout of a changelog: a CHANGELOG root of BUILD elements, each with a named Number element
 * and Entry text.
 */
using System.Xml.Serialization;
using UnityEngine;
using Thea2.General;
using Thea2.Common;

[XmlRoot("CHANGELOG")]
public class OnlineNews
{
    [XmlElement("BUILD")]
    public OnlineNewsBuild[] builds;
}

public class OnlineNewsBuild
{
    [XmlElement("Number")]
    public OnlineNewsBuildName build;

    public string Entry;
}

public class OnlineNewsBuildName
{
    [XmlAttribute("Name")]
    public string name;
}
