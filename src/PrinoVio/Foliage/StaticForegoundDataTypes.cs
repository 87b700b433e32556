/*
 * XML-mapped foliage definitions: a Definitions root holds FoliageSet entries with a name and
 * biome, each listing Tree elements with a path, a count and up to three hex colours. Load
 * deserializes a file and then has every tree parse its colour strings, which ProduceColor later
 * mixes into a random tint.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

namespace PrinoVio.Foliage
{

    public class FoliageInfo
    {
        [XmlAttribute("name")] public string name;
        [XmlAttribute("biome")] public string biome;

        [XmlElement("Tree")] public Tree[] trees;

        public void ProcessTrees()
        {
            foreach (Tree t in trees)
            {
                t.ReadColors();
            }
        }
    }

    [XmlRoot("Definitions")]
    public class ForegroundDefinition
    {
        [XmlElement("FoliageSet")] public FoliageInfo[] foliageSet;

        /// <summary>
        /// Returns null after logging if parsing or colour processing throws; opening the file
        /// happens before the try, so a missing file throws to the caller.
        /// </summary>
        public static ForegroundDefinition Load(string path)
        {
            using (StreamReader s = new StreamReader(path, Encoding.UTF8))
            {
                XmlSerializer xml = new XmlSerializer(typeof(ForegroundDefinition));
                try
                {
                    // DTDs are ignored and there is no resolver, so no external content is
                    // fetched.
                    XmlReader reader = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
                    ForegroundDefinition sd = xml.Deserialize(reader) as ForegroundDefinition;
                    foreach (FoliageInfo info in sd.foliageSet)
                    {
                        info.ProcessTrees();
                    }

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

    public class Tree
    {
        [XmlAttribute("path")] public string name;
        [XmlAttribute("count")] public int count;

        [XmlAttribute("colour1")] public string color1;
        [XmlAttribute("colour2")] public string color2;
        [XmlAttribute("colour3")] public string color3;

        private Color c1, c2, c3;

        public void ReadColors()
        {
            // A missing colour sets itself and every later one to white: with only colour1 given,
            // c2 and c3 are white.
            if (string.IsNullOrEmpty(color1))
            {
                c1 = c2 = c3 = Color.white;
                return;
            }

            c1 = ReadColor(color1);

            if (string.IsNullOrEmpty(color2))
            {
                c2 = c3 = Color.white;
                return;
            }

            c2 = ReadColor(color2);

            if (string.IsNullOrEmpty(color3))
            {
                c3 = Color.white;
                return;
            }

            c3 = ReadColor(color3);
        }

        private Color ReadColor(string s)
        {
            if (!string.IsNullOrEmpty(s))
            {
                try
                {
                    // Reads the text as hexadecimal and takes the low three bytes as red, green
                    // and blue, with alpha fixed at 255: FF8000 gives 255, 128, 0. Text that is
                    // not hex gives yellow.
                    int color = Convert.ToInt32(s, 16);
                    byte r = (byte)((color & 0xFF0000) >> 16);
                    byte g = (byte)((color & 0x00FF00) >> 8);
                    byte b = (byte)((color & 0x0000FF));
                    return new Color32(r, g, b, 255);
                }
                catch
                {
                    return Color.yellow;
                }
            }

            return Color.white;
        }

        public Color ProduceColor(MHRandom r)
        {
            Color mix;
            // Blends c3 toward c2, then that result toward c1, each by a random amount. ReadColors
            // must run first, or all three are the default zero colour.
            mix = Color.Lerp(c3, c2, r.GetFloat(0f, 1f));
            mix = Color.Lerp(mix, c1, r.GetFloat(0f, 1f));
            return mix;
        }
    }
}
