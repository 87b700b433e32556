/*
 * Unity component whose public methods act as manual triggers: exporting terrain textures over
 * frames, loading the XML database then either loading types from prototype or initializing its
 * content, and initializing the image library.
 */
using UnityEngine;
using PrinoVio.TerrainTypes;

public class HoneyTestBed : MonoBehaviour {

	void Start () {
	
    }

    public void CreateWorld()
    {
    }

    public void LoadForeground()
    {
    }

    public void ExportTextures()
    {
        // Runs as a coroutine, so this component's GameObject must stay active until the export
        // finishes.
        StartCoroutine(TerrainExporter.ExportALL());
    }

    public void ExportPrototypeClass()
    {
        Thea2.Common.DataBase db = Thea2.Common.DataBase.Load("DataBase.xml");
        db.LoadTypesFromPrototype(true);
    }

    public void LoadDatabase()
    {
        // Each call reloads the file; the loaded database is kept only in this local variable.
        Thea2.Common.DataBase db = Thea2.Common.DataBase.Load("DataBase.xml");
        db.InitializeDataBaseContent();
    }

    public void ScriptTest()
    {
    }

    public void LoadImageLibrary()
    {
        PrinoVio.ImageLibrary.Get().Initialize();
    }
}
