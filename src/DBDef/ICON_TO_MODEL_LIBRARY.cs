namespace DBDef
{
/// <summary>
/// Generated key enum for the IconToModelLibrary records ("ICON_TO_MODEL_LIBRARY-X" in the
/// database); the game reads the single library LIBRARY1.
/// </summary>
public enum ICON_TO_MODEL_LIBRARY { LIBRARY1 }
}
