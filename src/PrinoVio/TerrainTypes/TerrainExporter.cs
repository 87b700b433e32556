/*
 * Builds terrain texture atlases from per-terrain source images and loads the exported results
 * back. A list file in the streaming assets folder names the definition files, and each definition
 * gives an atlas resolution, a row density, a set name and per-terrain image paths. Export, a
 * coroutine using WWW, and ExportStatic, which reads files synchronously, pack each terrain's
 * images into its tile of three atlases (diffuse, normal, height). They then write PNGs through
 * WriteFile plus two .data files built by HeightTexture. The public entry points load the list and
 * pass progress ranges down, and LoadExportedToDictionary fills TerrainTheme objects from the list
 * and ImageLibrary textures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting.Messaging;
using UnityEngine;

namespace PrinoVio.TerrainTypes
{
    /// <summary>
    /// Class that exports terrains definitions
    /// into one diffuse and one normal texture atlas
    /// </summary>
    public class TerrainExporter
    {
        /// <summary>
        /// Folder under the streaming assets path that holds the definition files and the source
        /// images; every path inside a definition is combined with it.
        /// </summary>
        private const string TERRAIN_SOURCES = "Terrain Sources";
        /// <summary>
        /// Output folder for the PNG atlases, relative to the streaming assets path, so it resolves
        /// to Game/Terrain inside the parent of the streaming assets folder.
        /// </summary>
        private const string TERRAIN_EXPORTS = "../Game/Terrain";
        /// <summary>
        /// List file at the root of the streaming assets folder that names every definition file;
        /// each entry point loads it afresh on each call.
        /// </summary>
        private const string TERRAINS_DEFINITION_LIST = "terrains.xml";

        //Exports all terrain packs
        public static IEnumerator ExportALL()
        {
            string terrainList =
                Path.Combine(
                    Application.streamingAssetsPath,
                    TERRAINS_DEFINITION_LIST);
            var tdl = TerrainDefinitionList.Load(terrainList);

            // Each definition's Export enumerator is yielded in list order, with its position and
            // the definition count passed along for the progress log.
            int i = 0;
            foreach (var def in tdl.definitions)
            {
                yield return Export(def.name, i, tdl.definitions.Length);
                i++;
            }

            Debug.Log("Texture export SUCCESSFUL");
        }


        public static List<string> GetDefinitionNames()
        {
            string terrainList =
                Path.Combine(
                    Application.streamingAssetsPath,
                    TERRAINS_DEFINITION_LIST);
            var tdl = TerrainDefinitionList.Load(terrainList);

            // Names come back in list order, so an index into this list matches the index that
            // ExportOneStatic expects.
            List<string> definitionNames = new List<string>();

            for (int i = 0; i < tdl.definitions.Length; i++)
            {
                TerrainDefinitionName def = tdl.definitions[i];
                definitionNames.Add(def.name);
            }

            return definitionNames;
        }


        //Exports all terrain packs
        public static void ExportALLStatic(ExportProgress callback)
        {
            string terrainList =
                Path.Combine(
                    Application.streamingAssetsPath,
                    TERRAINS_DEFINITION_LIST);
            var tdl = TerrainDefinitionList.Load(terrainList);

            // Progress starts at 0, and each definition i of n then gets the slice from i/n to
            // (i+1)/n. With 4 definitions the third (i = 2) reports inside 0.5 to 0.75.
            // ExportStatic reports at most 90 percent into its slice, so the last report for 4
            // definitions is 0.975.
            if (callback != null) callback(0f);

            for (int i = 0; i < tdl.definitions.Length; i++)
            {
                TerrainDefinitionName def = tdl.definitions[i];

                float fromProgress = ((float)i / (float)tdl.definitions.Length);
                float toProgress = ((float)(i+1) / (float)tdl.definitions.Length);

                ExportStatic(def.name, i, tdl.definitions.Length, callback, fromProgress, toProgress);
            }

            Debug.Log("Texture export SUCCESSFUL");
        }

        /// <summary>
        /// Exports only definition i, with the same progress slice it would get in ExportALLStatic.
        /// An out-of-range i throws IndexOutOfRangeException at the array access below.
        /// </summary>
        public static void ExportOneStatic(int i, ExportProgress callback)
        {
            string terrainList =
                Path.Combine(
                    Application.streamingAssetsPath,
                    TERRAINS_DEFINITION_LIST);
            var tdl = TerrainDefinitionList.Load(terrainList);

            if (callback != null) callback(0f);

            TerrainDefinitionName def = tdl.definitions[i];

            float fromProgress = ((float)i / (float)tdl.definitions.Length);
            float toProgress = ((float)(i + 1) / (float)tdl.definitions.Length);

            ExportStatic(def.name, i, tdl.definitions.Length, callback, fromProgress, toProgress);

            Debug.Log("Texture export SUCCESSFUL");
        }

        /// <summary>
        /// Generate the resulting atlas of the selected Definition File
        /// </summary>
        /// <param name="xmlName">File to export</param>
        public static IEnumerator Export(string xmlName, float index, float max)
        {
            // Source paths inside the definition are resolved against the Terrain Sources folder;
            // PATH is reassigned to the output folder after the loop.
            string PATH =
                Path.Combine(
                    Application.streamingAssetsPath,
                    TERRAIN_SOURCES);

            string xml = Path.Combine(PATH,xmlName);
            var td = TerrainDefinitions.Load(xml);

            // The atlas is square with resolution pixels per side and density tiles per row; all
            // three atlases are ARGB32 without mipmaps.
            int atlasDimension = td.resolution;
            int atlasRowDensity = td.density;
            

            Texture2D diffuse = new Texture2D(atlasDimension, atlasDimension, TextureFormat.ARGB32, false);
            Texture2D normal = new Texture2D(atlasDimension, atlasDimension, TextureFormat.ARGB32, false);
            Texture2D heights = new Texture2D(atlasDimension, atlasDimension, TextureFormat.ARGB32, false);

            // Tile side in pixels, by integer division. Resolution 2048 with density 4 gives 512,
            // while 1000 with 3 gives 333, leaving a one-pixel strip at the right and top that no
            // tile writes.
            int textureSize = atlasDimension / atlasRowDensity;
            float fTextureSize = textureSize;

            for (int i = 0; i < td.terrains.Length; i++)
            {
                TerrainInfo terrain = td.terrains[i];

                //IMAGE POSITION IN THE ATLAS
                int x = i % atlasRowDensity;
                // Terrains fill tiles left to right, row by row. With density 4 and a 512 tile,
                // terrain 5 lands in column 1, row 1, at pixel offset (512, 512). Unity counts
                // texture rows from the bottom, so row 0 is the bottom strip.
                int y = i / atlasRowDensity;
                int xOffset = x * textureSize;
                int yOffset = y * textureSize;

                //LOCAL TO SOURCE FILES
                WWW localFile = null;
                // The WWW handles are shared by the diffuse, normal and height sections, and each
                // section assigns the ones it reads before using them.
                WWW localFile2 = null;
                WWW localFile3 = null;
                WWW localFile4 = null;

                //UNITY TEXTURES
                Texture2D texture = null;
                Texture2D texture1 = null;
                Texture2D texture2 = null;
                Texture2D texture3 = null;

                string finalPath;

                // Diffuse tile: colour comes from the diffuse image, and when a mixer image is
                // named, alpha is replaced by the mixer's red channel. A terrain without a diffuse
                // path leaves its tile unwritten.
                if (terrain.diffuse != null && !string.IsNullOrEmpty(terrain.diffuse.path))
                {
                    finalPath = Path.Combine(PATH, terrain.diffuse.path);
                    // Local paths become file URIs so WWW can read them; the request starts here,
                    // and the yields below wait for it to finish.
                    localFile = new WWW(new Uri(finalPath).AbsoluteUri);


                    bool addMixer = false;

                    if (terrain.mixer != null && !string.IsNullOrEmpty(terrain.mixer.path))
                    {
                        finalPath = Path.Combine(PATH, terrain.mixer.path);
                        localFile2 = new WWW(new Uri(finalPath).AbsoluteUri);
                        addMixer = true;
                    }


                    // Yielding a WWW suspends the coroutine until that download completes; the
                    // mixer is only waited for when one was requested.
                    yield return localFile;
                    if (addMixer)
                        yield return localFile2;


                    if (localFile != null && localFile.texture != null)
                    {
                        // If a mixer was named but gave no texture, the whole diffuse tile is
                        // skipped rather than written without its alpha.
                        if (addMixer == false || (localFile2 != null && localFile2.texture != null))
                        {
                            texture = localFile.texture;
                            if (addMixer)
                                texture1 = localFile2.texture;

                            // Each tile pixel samples the source bilinearly at u = _x / tile size,
                            // so sources of any size are scaled to the tile. For a 512 tile the
                            // last sample is at 511/512, not at the far edge.
                            for (int _x = 0; _x < textureSize; _x++)
                                for (int _y = 0; _y < textureSize; _y++)
                                {

                                    Color newColor =
                                        texture.GetPixelBilinear(
                                            _x / fTextureSize,
                                            _y / fTextureSize);
                                    if (addMixer)
                                        newColor.a =
                                            texture1.GetPixelBilinear(
                                                _x / fTextureSize,
                                                _y / fTextureSize).r;

                                    diffuse.SetPixel(_x + xOffset, _y + yOffset, newColor);
                                }
                        }
                    }
                }

                // Normal tile: red and green come from the normal image, and alpha comes from the
                // specular red channel, or 0 without specular. Blue is replaced by an emission
                // code, so the source blue is not kept.
                if (terrain.normal != null && !string.IsNullOrEmpty(terrain.normal.path))
                {
                    finalPath = Path.Combine(PATH, terrain.normal.path);
                    localFile = new WWW(new Uri(finalPath).AbsoluteUri);

                    bool addSpecular = false;

                    if (terrain.specular != null && !string.IsNullOrEmpty(terrain.specular.path))
                    {
                        finalPath = Path.Combine(PATH, terrain.specular.path);
                        localFile2 = new WWW(new Uri(finalPath).AbsoluteUri);
                        addSpecular = true;
                    }


                    bool addEmission = false;

                    if (terrain.emission != null && !string.IsNullOrEmpty(terrain.emission.path))
                    {
                        finalPath = Path.Combine(PATH, terrain.emission.path);
                        localFile3 = new WWW(new Uri(finalPath).AbsoluteUri);
                        addEmission = true;
                    }

                    bool addAnimatedEmission = false;

                    if (terrain.animatedEmission != null && !string.IsNullOrEmpty(terrain.animatedEmission.path))
                    {
                        finalPath = Path.Combine(PATH, terrain.animatedEmission.path);
                        localFile4 = new WWW(new Uri(finalPath).AbsoluteUri);
                        addAnimatedEmission = true;
                    }


                    // Each requested download is awaited in turn. The normal tile is written only
                    // if the normal and every named extra came back with a texture.
                    yield return localFile;
                    if (addSpecular)
                        yield return localFile2;
                    if (addEmission)
                        yield return localFile3;
                    if (addAnimatedEmission)
                        yield return localFile4;


                    if (localFile != null && localFile.texture != null)
                    {
                        if (addSpecular == false || (localFile2 != null && localFile2.texture != null))
                        {
                            if (addEmission == false || (localFile3 != null && localFile3.texture != null))
                            {
                                if (addAnimatedEmission == false || (localFile4 != null && localFile4.texture != null))
                                {
                                    texture = localFile.texture;
                                    if (addSpecular)
                                        texture1 = localFile2.texture;
                                    if (addEmission)
                                        texture2 = localFile3.texture;
                                    if (addAnimatedEmission)
                                        texture3 = localFile4.texture;

                                    for (int _x = 0; _x < textureSize; _x++)
                                        for (int _y = 0; _y < textureSize; _y++)
                                        {
                                            Color newColor =
                                                texture.GetPixelBilinear(
                                                    _x / fTextureSize,
                                                    _y / fTextureSize);
                                            if (addSpecular)
                                                newColor.a =
                                                    texture1.GetPixelBilinear(
                                                        _x / fTextureSize,
                                                        _y / fTextureSize).r;
                                            else
                                                newColor.a = 0f;
                                            // Blue starts at 0.5, meaning no emission. Static
                                            // emission e raises it to 0.5 + e/2, and animated
                                            // emission a, when stronger than e, lowers it to 0.5 -
                                            // a/2. For e = 0.4 and a = 0.6 blue becomes 0.2; with
                                            // a = 0.3 it stays 0.7.
                                            newColor.b = 0.5f;
                                            float emiss = 0f;
                                            if (addEmission == true)
                                            {
                                                emiss =
                                                    texture2.GetPixelBilinear(
                                                        _x / fTextureSize,
                                                        _y / fTextureSize).r;
                                                newColor.b = 0.5f + emiss * 0.5f;
                                            }
                                            if (addAnimatedEmission == true)
                                            {
                                                float animatedEmiss =
                                                    texture3.GetPixelBilinear(
                                                        _x / fTextureSize,
                                                        _y / fTextureSize).r;
                                                if (animatedEmiss > emiss)
                                                    newColor.b = 0.5f - animatedEmiss * 0.5f;
                                            }

                                            normal.SetPixel(_x + xOffset, _y + yOffset, newColor);
                                        }
                                }
                            }
                        }
                    }
                }

                // Height tile: the source is resampled into the tile with all four channels copied
                // unchanged.
                if (terrain.height != null && !string.IsNullOrEmpty(terrain.height.path))
                {
                    finalPath = Path.Combine(PATH, terrain.height.path);
                    localFile = new WWW(new Uri(finalPath).AbsoluteUri);

                    yield return localFile;

                    if (localFile != null && localFile.texture != null)
                    {
                        texture = localFile.texture;

                        for (int _x = 0; _x < textureSize; _x++)
                            for (int _y = 0; _y < textureSize; _y++)
                            {
                                Color newColor =
                                    texture.GetPixelBilinear(
                                        _x / fTextureSize,
                                        _y / fTextureSize);
                                heights.SetPixel(_x + xOffset, _y + yOffset, newColor);
                            }
                    }
                }


                // Overall percent: index/max is the share of earlier definitions and i/(terrains *
                // max) is the share within this one. For index 1 of max 4 and terrain 2 of 8 this
                // gives 100 * (2/32 + 1/4) = 31.25, logged as 31%.
                float progress = 100f*((i / (td.terrains.Length * max)) + (index / max));

                Debug.Log("Texture export progress: " + progress.ToString("0.") + "%");
            }

            // From here on PATH is the PNG output folder.
            PATH = Path.Combine(Application.streamingAssetsPath, TERRAIN_EXPORTS);

            // Apply commits the SetPixel writes before each atlas is encoded to PNG and written
            // through WriteFile; its boolean result is not checked here.
            diffuse.Apply();
            var b = diffuse.EncodeToPNG();
            string name = td.setName + "_d.png";
            WriteFile(PATH, name, b);

            // The diffuse atlas goes through HeightTexture.Create and is saved as setName_m.data
            // in the Terrain folder under streaming assets. It is written with File.WriteAllBytes,
            // which neither creates the folder nor catches errors the way WriteFile does.
            HeightTexture p = HeightTexture.Create(diffuse, 3);
            File.WriteAllBytes(Application.streamingAssetsPath + "/Terrain/" + td.setName + "_m.data", p.GetAsByteSource());

            normal.Apply();
            b = normal.EncodeToPNG();
            name = td.setName + "_n.png";
            WriteFile(PATH, name, b);

            heights.Apply();
            b = heights.EncodeToPNG();
            name = td.setName + "_h.png";
            WriteFile(PATH, name, b);

            // The height atlas is saved the same way as setName_h.data, with argument 0 in place
            // of 3.
            p = HeightTexture.Create(heights, 0);
            File.WriteAllBytes(Application.streamingAssetsPath + "/Terrain/" + td.setName + "_h.data", p.GetAsByteSource());
        }


        /// <summary>
        /// Synchronous counterpart of Export with the same tile layout and channel packing. It
        /// reads sources with File.ReadAllBytes and LoadImage instead of WWW, treats missing files
        /// as failed loads, and reports progress through callback inside the slice from
        /// fromProgress to toProgress.
        /// </summary>
        public static void ExportStatic(string xmlName, float index, float max, ExportProgress callback, float fromProgress, float toProgress)
        {
            string PATH =
                Path.Combine(
                    Application.streamingAssetsPath,
                    TERRAIN_SOURCES);

            string xml = Path.Combine(PATH, xmlName);
            var td = TerrainDefinitions.Load(xml);

            int atlasDimension = td.resolution;
            
            int atlasRowDensity = td.density;


            Texture2D diffuse = new Texture2D(atlasDimension, atlasDimension, TextureFormat.ARGB32, false);
            Texture2D normal = new Texture2D(atlasDimension, atlasDimension, TextureFormat.ARGB32, false);
            Texture2D heights = new Texture2D(atlasDimension, atlasDimension, TextureFormat.ARGB32, false);

            int textureSize = atlasDimension / atlasRowDensity;
            float fTextureSize = textureSize;


            for (int i = 0; i < td.terrains.Length; i++)
            {
                // The terrain loop covers the first 40 percent of the slice. In the slice 0.5 to
                // 0.75, terrain 2 of 8 reports Lerp(0.5, 0.75, 0.1) = 0.525.
                if (callback != null)
                {
                    callback(Mathf.Lerp(fromProgress, toProgress, 0.4f * ((float)i / (float)td.terrains.Length)));
                }

                TerrainInfo terrain = td.terrains[i];

                //IMAGE POSITION IN THE ATLAS
                int x = i % atlasRowDensity;
                int y = i / atlasRowDensity;
                int xOffset = x * textureSize;
                int yOffset = y * textureSize;


                //UNITY TEXTURES
                Texture2D texture = null;
                Texture2D texture1 = null;
                Texture2D texture2 = null;
                Texture2D texture3 = null;

                string finalPath;

                if (terrain.diffuse != null && !string.IsNullOrEmpty(terrain.diffuse.path))
                {
                    finalPath = Path.Combine(PATH, terrain.diffuse.path);
                    // A missing file leaves texture null and the tile is skipped; LoadImage
                    // replaces the 2x2 placeholder with the decoded image at its own size.
                    if( File.Exists(finalPath))
                    {
                        var img = File.ReadAllBytes(finalPath);
                        texture = new Texture2D(2, 2);
                        texture.LoadImage(img);
                    }

                    bool addMixer = false;

                    if (terrain.mixer != null && !string.IsNullOrEmpty(terrain.mixer.path))
                    {
                        finalPath = Path.Combine(PATH, terrain.mixer.path);
                        if (File.Exists(finalPath))
                        {
                            var img = File.ReadAllBytes(finalPath);
                            texture1 = new Texture2D(2, 2);
                            texture1.LoadImage(img);
                        }
                        // addMixer is set even when the mixer file is missing. texture1 then stays
                        // null, and the diffuse tile is skipped, the same rule as in Export.
                        addMixer = true;
                    }

                    if (texture != null && (addMixer == false || texture1 != null))
                    for (int _x = 0; _x < textureSize; _x++)
                        for (int _y = 0; _y < textureSize; _y++)
                        {

                            Color newColor =
                                texture.GetPixelBilinear(
                                    _x / fTextureSize,
                                    _y / fTextureSize);
                            if (addMixer)
                                newColor.a =
                                    texture1.GetPixelBilinear(
                                        _x / fTextureSize,
                                        _y / fTextureSize).r;

                            diffuse.SetPixel(_x + xOffset, _y + yOffset, newColor);
                        }
                }

                if (terrain.normal != null && !string.IsNullOrEmpty(terrain.normal.path))
                {
                    finalPath = Path.Combine(PATH, terrain.normal.path);
                    texture = null;
                    if (File.Exists(finalPath))
                    {
                        var img = File.ReadAllBytes(finalPath);
                        texture = new Texture2D(2, 2);
                        texture.LoadImage(img);
                    }

                    bool addSpecular = false;

                    if (terrain.specular != null && !string.IsNullOrEmpty(terrain.specular.path))
                    {
                        finalPath = Path.Combine(PATH, terrain.specular.path);
                        texture1 = null;
                        if (File.Exists(finalPath))
                        {
                            var img = File.ReadAllBytes(finalPath);
                            texture1 = new Texture2D(2, 2);
                            texture1.LoadImage(img);
                        }
                        addSpecular = true;
                    }


                    bool addEmission = false;

                    if (terrain.emission != null && !string.IsNullOrEmpty(terrain.emission.path))
                    {
                        finalPath = Path.Combine(PATH, terrain.emission.path);
                        if (File.Exists(finalPath))
                        {
                            var img = File.ReadAllBytes(finalPath);
                            texture2 = new Texture2D(2, 2);
                            texture2.LoadImage(img);
                        }
                        addEmission = true;
                    }

                    bool addAnimatedEmission = false;

                    if (terrain.animatedEmission != null && !string.IsNullOrEmpty(terrain.animatedEmission.path))
                    {
                        finalPath = Path.Combine(PATH, terrain.animatedEmission.path);
                        if (File.Exists(finalPath))
                        {
                            var img = File.ReadAllBytes(finalPath);
                            texture3 = new Texture2D(2, 2);
                            texture3.LoadImage(img);
                        }
                        addAnimatedEmission = true;
                    }



                    // The normal tile is written only when the normal image and every named extra
                    // loaded.
                    if (texture != null && (addSpecular == false || texture1 != null) && (addEmission == false || texture2 != null) && (addAnimatedEmission == false || texture3 != null))
                    for (int _x = 0; _x < textureSize; _x++)
                        for (int _y = 0; _y < textureSize; _y++)
                        {
                            Color newColor =
                                texture.GetPixelBilinear(
                                    _x / fTextureSize,
                                    _y / fTextureSize);
                            if (addSpecular)
                                newColor.a =
                                    texture1.GetPixelBilinear(
                                        _x / fTextureSize,
                                        _y / fTextureSize).r;
                            else
                                newColor.a = 0f;
                            // Same emission code as in Export: 0.5 as the base, raised by
                            // emission, lowered when animated emission is stronger.
                            newColor.b = 0.5f;
                            float emiss = 0f;
                            if (addEmission == true)
                            {
                                emiss =
                                    texture2.GetPixelBilinear(
                                        _x / fTextureSize,
                                        _y / fTextureSize).r;
                                newColor.b = 0.5f + emiss * 0.5f;
                            }
                            if (addAnimatedEmission == true)
                            {
                                float animatedEmiss =
                                    texture3.GetPixelBilinear(
                                        _x / fTextureSize,
                                        _y / fTextureSize).r;
                                if (animatedEmiss > emiss)
                                    newColor.b = 0.5f - animatedEmiss * 0.5f;
                            }

                            normal.SetPixel(_x + xOffset, _y + yOffset, newColor);
                        }
                              
                }

                if (terrain.height != null && !string.IsNullOrEmpty(terrain.height.path))
                {
                    finalPath = Path.Combine(PATH, terrain.height.path);
                    texture = null;
                    if (File.Exists(finalPath))
                    {
                        var img = File.ReadAllBytes(finalPath);
                        texture = new Texture2D(2, 2);
                        texture.LoadImage(img);
                    }

                    if (texture != null)
                    for (int _x = 0; _x < textureSize; _x++)
                        for (int _y = 0; _y < textureSize; _y++)
                        {
                            Color newColor =
                                texture.GetPixelBilinear(
                                    _x / fTextureSize,
                                    _y / fTextureSize);
                            heights.SetPixel(_x + xOffset, _y + yOffset, newColor);
                        }
                }
            }

            // Outputs and progress marks follow in order: diffuse PNG at 0.5 of the slice, mixer
            // data at 0.6, normal PNG at 0.7, height PNG at 0.8 and height data at 0.9.
            PATH = Path.Combine(Application.streamingAssetsPath, TERRAIN_EXPORTS);

            diffuse.Apply();
            var b = diffuse.EncodeToPNG();
            string name = td.setName + "_d.png";
            WriteFile(PATH, name, b);
            if (callback != null)
            {
                callback(Mathf.Lerp(fromProgress, toProgress, 0.5f));
            }

            // Like Export, the .data files go straight to the Terrain folder under streaming
            // assets through File.WriteAllBytes, not through WriteFile.
            HeightTexture p = HeightTexture.Create(diffuse, 3);
            File.WriteAllBytes(Application.streamingAssetsPath + "/Terrain/" + td.setName + "_m.data", p.GetAsByteSource());
            if (callback != null)
            {
                callback(Mathf.Lerp(fromProgress, toProgress, 0.6f));
            }

            normal.Apply();
            b = normal.EncodeToPNG();
            name = td.setName + "_n.png";
            WriteFile(PATH, name, b);
            if (callback != null)
            {
                callback(Mathf.Lerp(fromProgress, toProgress, 0.7f));
            }

            heights.Apply();
            b = heights.EncodeToPNG();
            name = td.setName + "_h.png";
            WriteFile(PATH, name, b);

            if (callback != null)
            {
                callback(Mathf.Lerp(fromProgress, toProgress, 0.8f));
            }

            p = HeightTexture.Create(heights, 0);
            File.WriteAllBytes(Application.streamingAssetsPath + "/Terrain/" + td.setName + "_h.data", p.GetAsByteSource());
            if (callback != null)
            {
                callback(Mathf.Lerp(fromProgress, toProgress, 0.9f));
            }
        }


        /// <summary>
        /// Helper method that writes a file in the selected path
        /// </summary>
        /// <param name="path">folder to export</param>
        /// <param name="name">name of the resulting file</param>
        /// <param name="data">array of bytes to write to the file</param>
        public static bool WriteFile(string path,string name,byte[] data)
        {
            BinaryWriter bw = null;

            var fullPath = Path.Combine(path, name);
            // The folder is created when missing, and File.Create overwrites any existing file of
            // that name. Any exception from these steps is logged with the full path and returns
            // false; true means the bytes were written and flushed.
            try
            {
                if(!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                bw = new BinaryWriter(File.Create(fullPath));
                bw.Write(data);
            
                bw.Flush();
                bw.Close();
            }
            catch (Exception e)
            {
                Debug.LogError("[ERROR]" + "Writing file " + fullPath + " failed: " + e);
                return false;
            }
            return true;

        }


        /// <summary>
        /// Iterates throught the defintion file
        /// and reads all the exported texture packs
        /// 
        /// namingScheme = TerrainPackName[_autumn/_winter][_n/_d]
        /// 
        /// Variations (winter and autumn) are not mandatory
        /// </summary>
        /// <param name="packsDictionary">List containing all availble texture packs</param>
        public static void LoadExportedToDictionary(List<TerrainTheme> packsDictionary)
        {
            string terrainList =
                Path.Combine(
                    Application.streamingAssetsPath,
                    TERRAINS_DEFINITION_LIST);
            var tdl = TerrainDefinitionList.Load(terrainList);

            // A TerrainTheme is appended for each list entry in list order and filled afterwards.
            // The list passed in is not cleared, so a second call adds every set again.
            foreach (var def in tdl.definitions)
            {
                TerrainTheme tt = new TerrainTheme();
                packsDictionary.Add(tt);


                LoadSingleExported(tt, def.name);
            }
        }


        /// <summary>
        /// Loads a single exported atlas
        /// </summary>
        /// <param name="tt">Output pack</param>
        /// <param name="xmlName">Texture pack name</param>
        private static void LoadSingleExported(
            TerrainTheme tt,
            string xmlName)
        {
            string PATH =
                    Path.Combine(
                    Application.streamingAssetsPath,
                    TERRAIN_SOURCES);

            string xml = Path.Combine(PATH,xmlName);
            // The definition file is read again for the set name, the terrain info and the row
            // density; atlasWidthSize receives the density, meaning tiles per row rather than a
            // pixel width.
            var td = TerrainDefinitions.Load(xml);


            tt.name           = td.setName;
            tt.terrainInfoArray = td.terrains;
            tt.atlasWidthSize = td.density;


            PATH = Path.Combine(
                Application.streamingAssetsPath,
                TERRAIN_EXPORTS);


            // Textures are looked up by name through ImageLibrary.GetTerrainTexture, using the _d
            // and _n suffixes that the exporters write; seasonal variants put _winter or _autumn
            // before the suffix.
            tt.diffuse  =
                ImageLibrary.GetTerrainTexture(tt.name + "_d");

            tt.normal   =
                ImageLibrary.GetTerrainTexture(tt.name + "_n");

            Texture2D winter =
                ImageLibrary.GetTerrainTexture(tt.name + "_winter_d");

            Texture2D winter_normal =
                ImageLibrary.GetTerrainTexture(tt.name + "_winter_n");

            Texture2D autumn =
                ImageLibrary.GetTerrainTexture(tt.name + "_autumn_d");

            Texture2D autumn_normal =
                ImageLibrary.GetTerrainTexture(tt.name + "_autumn_n");

            // Each missing seasonal texture falls back to the base one. A set with only
            // setName_winter_d gets its own winter diffuse, the base normal for winter, and the
            // base diffuse and normal for autumn.
            if (winter == null)
            {
                winter = tt.diffuse;
            }
            if (winter_normal == null)
            {
                winter_normal = tt.normal;
            }

            if (autumn == null)
            {
                autumn = tt.diffuse;
            }
            if (autumn_normal == null)
            {
                autumn_normal = tt.normal;
            }

            tt.diffuseW = winter;
            tt.normalW  = winter_normal;

            tt.diffuseA = autumn;
            tt.normalA  = autumn_normal;
        }
    }
}
