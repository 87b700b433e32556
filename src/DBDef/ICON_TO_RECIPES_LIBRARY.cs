namespace DBDef
{
/// <summary>
/// Generated key enum for the IconToRecipesLibrary records ("ICON_TO_RECIPES_LIBRARY-X" in the
/// database): one library for crafted items and one for buildings.
/// </summary>
public enum ICON_TO_RECIPES_LIBRARY { ITEMS_LIBRARY, BUILDINGS_LIBRARY }
}
