/*
 * XML-mapped terrain definitions in two file shapes. A TERRAINS root lists definition names. A
 * Definitions root carries a set name, density, resolution and Terrain entries, each with a type,
 * humidity, rotation, mesh density, ID and texture paths, plus Forest, Grass and Effect addons
 * that name a foliage set with a chance. Both Load methods deserialize one file and return null
 * after logging if parsing fails.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

namespace PrinoVio.TerrainTypes
{
    public class TerrainFgAddon
    {
        [XmlAttribute("foliageSet")] public string foliageSet;
        [XmlAttribute("chance")] public float chance;
    }

    public class TerrainInfo
    {
        public enum Humidity
        {
            UNKNOWN,
            sea,
            shore,
            river,
            splat,
            dry,
            med,
            wet
        };

        public enum Type
        {
            UNKNOWN,
            sea,
            shore,
            river,
            splat,
            normal,
            hill,
            mountain
        };

        /// <summary>
        /// Enum attributes must spell a member name exactly, such as hill; other text makes
        /// deserialization throw, so Load returns null.
        /// </summary>
        [XmlAttribute("type")] public Type type;
        [XmlAttribute("rotation")] public float rotation;
        [XmlAttribute("humidity")] public Humidity humidity;
        [XmlAttribute("meshD")] public int meshDensity;
        [XmlAttribute("ID")] public string ID;

        [XmlElement("Diffuse")] public TexturePath diffuse;
        [XmlElement("Normal")] public TexturePath normal;
        [XmlElement("Specular")] public TexturePath specular;
        [XmlElement("Emission")] public TexturePath emission;
        [XmlElement("AnimatedEmission")] public TexturePath animatedEmission;
        [XmlElement("Mixer")] public TexturePath mixer;
        [XmlElement("Height")] public TexturePath height;

        /// <summary>
        /// Forest, Grass and Effect elements repeat directly under Terrain, without a wrapper
        /// element.
        /// </summary>
        [XmlElement("Forest")] public TerrainFgAddon[] forest;
        [XmlElement("Grass")] public TerrainFgAddon[] grass;
        [XmlElement("Effect")] public TerrainFgAddon[] effect;

        /// <summary>
        /// These two public fields have no XML attributes, so the serializer maps them as child
        /// elements named after the fields.
        /// </summary>
        public DBDef.Terrain terrainData;
        public int indexInArray;
    }

    public class TexturePath
    {
        [XmlAttribute("path")] public string path;
    }

    [XmlRoot("TERRAINS")]
    public class TerrainDefinitionList
    {
        [XmlElement("DEFINITION")] public TerrainDefinitionName[] definitions;

        public static TerrainDefinitionList Load(string path)
        {
            // The reader is opened before the try, so a missing file throws to the caller rather
            // than returning null.
            using (StreamReader s = new StreamReader(path, Encoding.UTF8))
            {
                XmlSerializer xml = new XmlSerializer(typeof(TerrainDefinitionList));
                try
                {
                    // DTDs are ignored and there is no resolver, so no external content is
                    // fetched.
                    XmlReader reader = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
                    TerrainDefinitionList sd = xml.Deserialize(reader) as TerrainDefinitionList;
                    return sd;
                }
                catch (Exception e)
                {
                    Debug.LogError("[ERROR]Loading terrain definition failed: " + e);
                }
            }

            return null;
        }
    }

    public class TerrainDefinitionName
    {
        [XmlAttribute("name")] public string name;
    }

    [XmlRoot("Definitions")]
    public class TerrainDefinitions
    {
        [XmlAttribute("name")] public string setName;
        /// <summary>
        /// density and resolution read as 0 when the attribute is absent.
        /// </summary>
        [XmlAttribute("density")] public int density;
        [XmlAttribute("resolution")] public int resolution;
        [XmlElement("Terrain")] public TerrainInfo[] terrains;

        public static TerrainDefinitions Load(string path)
        {
            // Same pattern as the list loader, applied to a full definition set.
            using (StreamReader s = new StreamReader(path, Encoding.UTF8))
            {
                XmlSerializer xml = new XmlSerializer(typeof(TerrainDefinitions));
                try
                {
                    XmlReader reader = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
                    TerrainDefinitions sd = xml.Deserialize(reader) as TerrainDefinitions;
                    return sd;
                }
                catch (Exception e)
                {
                    Debug.LogError("[ERROR]Loading terrain definition failed: " + e);
                }
            }

            return null;
        }
    }
}
