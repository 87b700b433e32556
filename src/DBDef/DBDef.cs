/*
 * Defines database record classes derived from DBClass, whose public fields each carry a Prototype
 * attribute with a name string and two flags. Every record class converts from an Enum value or a
 * string by passing the key to Globals.GetInstanceFromDB. These conversions are explicit, except
 * Research's Enum conversion, which is implicit. Records nest. Difficulty holds options, and each
 * option holds settings. IconToRecipesLibrary holds recipe links, and each link holds craft icons.
 * GameSettings, IconToModelLibrary, ScriptPack, LocalizationLibrary and SoundList each hold an
 * array of a smaller record. Each array-holding class has a Set_ method that turns a List<object>
 * into its typed array. DBHelpers builds a "TypeName-Member" name from an enum value and keeps a
 * table from upper-case type names to enum types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using System.Xml.Serialization;

using Thea2.Common;

namespace DBDef
{
    /// <summary>
    /// Record pairing a module name and an integer event ID with integer X, Y and Z coordinates,
    /// plus links to a Group and a Settlement. GameSettings keeps an array of these.
    /// </summary>
    public class EventSpawn : DBClass
    {
    	[Prototype("Module", false, true)]
    	public string module;
    	[Prototype("EventID", false, true)]
    	public int eventID;
    	[Prototype("PosX", false, true)]
    	public int posX;
    	[Prototype("PosY", false, true)]
    	public int posY;
    	[Prototype("PosZ", false, true)]
    	public int posZ;
    	[Prototype("Group", false, false)]
    	public Group group;
    	[Prototype("Location", false, false)]
    	public Settlement location;
    	public EventSpawn()
    	{}
    	
    	/// <summary>
    	/// The same pattern repeats in every class below. The cast does no work of its own and
    	/// returns what Globals.GetInstanceFromDB&lt;EventSpawn&gt; gives for the enum value, so
    	/// the result for an unknown value is decided by that lookup.
    	/// </summary>
    	public static explicit operator EventSpawn(Enum e)
    	{
    		return Globals.GetInstanceFromDB<EventSpawn>(e);
    	}
    	
    	/// <summary>
    	/// String form of the same lookup: the text is passed straight through as the key.
    	/// </summary>
    	public static explicit operator EventSpawn(string e)
    	{
    		return Globals.GetInstanceFromDB<EventSpawn>(e);
    	}
    }
    

    /// <summary>
    /// Drawing settings for arrows: head and body textures by name; head size, head pivot and body
    /// width as Point2D values; a BodyTextureScale float next to the UseBodyTextureScale flag; and
    /// an XmlColor.
    /// </summary>
    public class VectrosityArrows : DBClass
    {
    	[Prototype("HeadTexture", false, false)]
    	public string headTexture;
    	[Prototype("HeadSize", false, false)]
    	public Point2D headSize;
    	[Prototype("HeadPivot", false, false)]
    	public Point2D headPivot;
    	[Prototype("BodyTexture", false, false)]
    	public string bodyTexture;
    	[Prototype("BodyWidth", false, false)]
    	public Point2D bodyWidth;
    	[Prototype("UseBodyTextureScale", false, true)]
    	public bool useBodyTextureScale;
    	[Prototype("BodyTextureScale", false, false)]
    	public float bodyTextureScale;
    	[Prototype("Color", false, false)]
    	public XmlColor color;
    	public VectrosityArrows()
    	{}
    	
    	public static explicit operator VectrosityArrows(Enum e)
    	{
    		return Globals.GetInstanceFromDB<VectrosityArrows>(e);
    	}
    	
    	public static explicit operator VectrosityArrows(string e)
    	{
    		return Globals.GetInstanceFromDB<VectrosityArrows>(e);
    	}
    }
    

    /// <summary>
    /// Connection settings: an address string, an integer port and an integer
    /// ClientDisconnectTimeout.
    /// </summary>
    public class ServerSettings : DBClass
    {
    	[Prototype("Address", false, false)]
    	public string address;
    	[Prototype("Port", false, false)]
    	public int port;
    	[Prototype("ClientDisconnectTimeout", false, false)]
    	public int clientDisconnectTimeout;
    	public ServerSettings()
    	{}
    	
    	public static explicit operator ServerSettings(Enum e)
    	{
    		return Globals.GetInstanceFromDB<ServerSettings>(e);
    	}
    	
    	public static explicit operator ServerSettings(string e)
    	{
    		return Globals.GetInstanceFromDB<ServerSettings>(e);
    	}
    }
    

    /// <summary>
    /// Start-up configuration: the player group name, a world seed, the module and ID of the
    /// starting event, the God, and an array of EventSpawn records filled by Set_EventSpawn.
    /// </summary>
    public class GameSettings : DBClass
    {
    	[Prototype("PlayerGroup", false, true)]
    	public string playerGroup;
    	[Prototype("Seed", false, true)]
    	public int seed;
    	[Prototype("StartEventModule", false, true)]
    	public string startEventModule;
    	[Prototype("StartEventID", false, true)]
    	public int startEventID;
    	[Prototype("God", false, true)]
    	public God god;
    	[Prototype("EventSpawn", false, false)]
    	public EventSpawn[] eventSpawn;
    	public GameSettings()
    	{}
    	
    	public static explicit operator GameSettings(Enum e)
    	{
    		return Globals.GetInstanceFromDB<GameSettings>(e);
    	}
    	
    	public static explicit operator GameSettings(string e)
    	{
    		return Globals.GetInstanceFromDB<GameSettings>(e);
    	}

    	/// <summary>
    	/// Replaces eventSpawn with a new array as long as the list and casts each element with as.
    	/// A null or empty list returns early and leaves any existing array in place rather than
    	/// clearing it. An element that is not an EventSpawn becomes null instead of throwing. For
    	/// example, the list [spawnA, someString, spawnB] gives [spawnA, null, spawnB], and the
    	/// length stays 3.
    	/// </summary>
    	public void Set_EventSpawn(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            eventSpawn = new EventSpawn[list.Count];
            for (int i = 0; i < list.Count; i++)
                eventSpawn[i] = list[i] as EventSpawn;
        }
    }
    

    /// <summary>
    /// Per-resource numbers bound to an EResourceType value in tEnum. It is the only field in this
    /// file whose Prototype first flag is true. The rest are floats for crafting cost, value, fail
    /// and master chances, essence, weight and delay.
    /// </summary>
    public class ResourceType : DBClass
    {
    	[Prototype("TEnum", true, true)]
    	public EResourceType tEnum;
    	[Prototype("CraftingCost", false, true)]
    	public float craftingCost;
    	[Prototype("ResourceValue", false, true)]
    	public float resourceValue;
    	[Prototype("ChanceToFail", false, true)]
    	public float chanceToFail;
    	/// <summary>
    	/// The Prototype name is "ChanceToMaster" but the C# field is chanceToMster, so code
    	/// reading this value must use the field name as spelled.
    	/// </summary>
    	[Prototype("ChanceToMaster", false, true)]
    	public float chanceToMster;
    	[Prototype("Essence", false, true)]
    	public float essence;
    	[Prototype("Weight", false, true)]
    	public float weight;
    	[Prototype("Delay", false, true)]
    	public float delay;
    	public ResourceType()
    	{}
    	
    	public static explicit operator ResourceType(Enum e)
    	{
    		return Globals.GetInstanceFromDB<ResourceType>(e);
    	}
    	
    	public static explicit operator ResourceType(string e)
    	{
    		return Globals.GetInstanceFromDB<ResourceType>(e);
    	}
    }
    

    /// <summary>
    /// One selectable value inside a difficulty option: a title, a string val, a float difficulty
    /// and an integer collection.
    /// </summary>
    public class DifficultySetting : DBClass
    {
    	[Prototype("Title", false, true)]
    	public string title;
    	[Prototype("Val", false, true)]
    	public string val;
    	[Prototype("Difficulty", false, true)]
    	public float difficulty;
    	[Prototype("Collection", false, true)]
    	public int collection;
    	public DifficultySetting()
    	{}
    	
    	public static explicit operator DifficultySetting(Enum e)
    	{
    		return Globals.GetInstanceFromDB<DifficultySetting>(e);
    	}
    	
    	public static explicit operator DifficultySetting(string e)
    	{
    		return Globals.GetInstanceFromDB<DifficultySetting>(e);
    	}
    }
    

    /// <summary>
    /// A difficulty option with a description, a title, a float fullValue and its DifficultySetting
    /// choices. Difficulty holds an array of these, giving a three-level tree of difficulty, option
    /// and setting.
    /// </summary>
    public class DifficultyOption : DBClass
    {
    	[Prototype("Description", false, true)]
    	public string description;
    	[Prototype("Title", false, true)]
    	public string title;
    	[Prototype("FullValue", false, true)]
    	public float fullValue;
    	[Prototype("Setting", false, true)]
    	public DifficultySetting[] setting;
    	public DifficultyOption()
    	{}
    	
    	public static explicit operator DifficultyOption(Enum e)
    	{
    		return Globals.GetInstanceFromDB<DifficultyOption>(e);
    	}
    	
    	public static explicit operator DifficultyOption(string e)
    	{
    		return Globals.GetInstanceFromDB<DifficultyOption>(e);
    	}

    	/// <summary>
    	/// Allocates one slot per list item, so a list of two DifficultySetting objects gives an
    	/// array of length 2. A null or zero-length list keeps the previous array, which may itself
    	/// be null.
    	/// </summary>
    	public void Set_Setting(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            setting = new DifficultySetting[list.Count];
            for (int i = 0; i < list.Count; i++)
                setting[i] = list[i] as DifficultySetting;
        }
    }
    

    /// <summary>
    /// Top of the difficulty tree; its only content is the options array.
    /// </summary>
    public class Difficulty : DBClass
    {
    	[Prototype("Option", false, true)]
    	public DifficultyOption[] options;
    	public Difficulty()
    	{}
    	
    	public static explicit operator Difficulty(Enum e)
    	{
    		return Globals.GetInstanceFromDB<Difficulty>(e);
    	}
    	
    	public static explicit operator Difficulty(string e)
    	{
    		return Globals.GetInstanceFromDB<Difficulty>(e);
    	}

    	/// <summary>
    	/// Converts the list the same way as the other Set_ methods. Its suffix follows the
    	/// Prototype name "Option" rather than the field name options. The same holds across the
    	/// file; for example, Set_Entry fills entries.
    	/// </summary>
    	public void Set_Option(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            options = new DifficultyOption[list.Count];
            for (int i = 0; i < list.Count; i++)
                options[i] = list[i] as DifficultyOption;
        }
    }
    

    /// <summary>
    /// Links a craft icon to a Resource, a second Resource and a DescriptionInfo.
    /// </summary>
    public class IconToCraft : DBClass
    {
    	[Prototype("ResorceName", false, true)]
    	public Resource resorceName;
		[Prototype("SecondResorceName", false, false)]
		public Resource secondResorceName;
		[Prototype("DescriptionInfo", false, false)]
		public DescriptionInfo descriptionInfo;
    	public IconToCraft()
    	{}
    	
    	public static explicit operator IconToCraft(Enum e)
    	{
    		return Globals.GetInstanceFromDB<IconToCraft>(e);
    	}
    	
    	public static explicit operator IconToCraft(string e)
    	{
    		return Globals.GetInstanceFromDB<IconToCraft>(e);
    	}
    }
    

    /// <summary>
    /// Ties a resource, item or building recipe to the IconToCraft entries in iconResLink. The
    /// three recipe fields are separate references, and nothing here requires exactly one of them
    /// to be set.
    /// </summary>
    public class IconToRecipe : DBClass
    {
    	[Prototype("ResourceRecipe", false, false)]
    	public ResourceRecipe resourceRecipe;
		[Prototype("ItemRecipe", false, false)]
		public ItemRecipe itemRecipe;
		[Prototype("BuildingRecipe", false, false)]
		public BuildingRecipe buildingRecipe;
        [Prototype("IconResLink", false, true)]
        public IconToCraft[] iconResLink;
    	public IconToRecipe()
    	{}
    	
    	public static explicit operator IconToRecipe(Enum e)
    	{
    		return Globals.GetInstanceFromDB<IconToRecipe>(e);
    	}
    	
    	public static explicit operator IconToRecipe(string e)
    	{
    		return Globals.GetInstanceFromDB<IconToRecipe>(e);
    	}

    	/// <summary>
    	/// Fills iconResLink from the list. Anything other than an IconToCraft lands as null, so
    	/// readers of the array must allow for null slots.
    	/// </summary>
    	public void Set_IconResLink(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            iconResLink = new IconToCraft[list.Count];
            for (int i = 0; i < list.Count; i++)
                iconResLink[i] = list[i] as IconToCraft;
        }
    }
    

    /// <summary>
    /// Outer level of the icon-to-recipe data: an array of IconToRecipe links.
    /// </summary>
    public class IconToRecipesLibrary : DBClass
    {
    	[Prototype("IconRecipeLink", false, true)]
    	public IconToRecipe[] iconRecipeLink;
    	public IconToRecipesLibrary()
    	{}
    	
    	public static explicit operator IconToRecipesLibrary(Enum e)
    	{
    		return Globals.GetInstanceFromDB<IconToRecipesLibrary>(e);
    	}
    	
    	public static explicit operator IconToRecipesLibrary(string e)
    	{
    		return Globals.GetInstanceFromDB<IconToRecipesLibrary>(e);
    	}

    	/// <summary>
    	/// A fresh array replaces the old one, so calling this twice with non-empty lists keeps
    	/// only the second list's contents.
    	/// </summary>
    	public void Set_IconRecipeLink(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            iconRecipeLink = new IconToRecipe[list.Count];
            for (int i = 0; i < list.Count; i++)
                iconRecipeLink[i] = list[i] as IconToRecipe;
        }
    }
    

    /// <summary>
    /// Pairs an icon name with a model name, both plain strings; IconToModelLibrary gathers these
    /// pairs.
    /// </summary>
    public class IconToModel : DBClass
    {
    	[Prototype("IconName", false, true)]
    	public string iconName;
    	[Prototype("ModelName", false, true)]
    	public string modelName;
    	public IconToModel()
    	{}
    	
    	public static explicit operator IconToModel(Enum e)
    	{
    		return Globals.GetInstanceFromDB<IconToModel>(e);
    	}
    	
    	public static explicit operator IconToModel(string e)
    	{
    		return Globals.GetInstanceFromDB<IconToModel>(e);
    	}
    }
    

    public class IconToModelLibrary : DBClass
    {
    	[Prototype("IconModelLink", false, true)]
    	public IconToModel[] iconModelLink;
    	public IconToModelLibrary()
    	{}
    	
    	public static explicit operator IconToModelLibrary(Enum e)
    	{
    		return Globals.GetInstanceFromDB<IconToModelLibrary>(e);
    	}
    	
    	public static explicit operator IconToModelLibrary(string e)
    	{
    		return Globals.GetInstanceFromDB<IconToModelLibrary>(e);
    	}

    	/// <summary>
    	/// Sizes iconModelLink to the list. An empty list does not reset it to an empty array.
    	/// </summary>
    	public void Set_IconModelLink(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            iconModelLink = new IconToModel[list.Count];
            for (int i = 0; i < list.Count; i++)
                iconModelLink[i] = list[i] as IconToModel;
        }
    }
    

    /// <summary>
    /// A named script: NameString labels it, and Script holds the script body as a string.
    /// </summary>
    public class ScriptInfo : DBClass
    {
    	[Prototype("NameString", false, true)]
    	public string nameString;
    	[Prototype("Script", false, true)]
    	public string script;
    	public ScriptInfo()
    	{}
    	
    	public static explicit operator ScriptInfo(Enum e)
    	{
    		return Globals.GetInstanceFromDB<ScriptInfo>(e);
    	}
    	
    	public static explicit operator ScriptInfo(string e)
    	{
    		return Globals.GetInstanceFromDB<ScriptInfo>(e);
    	}
    }
    

    public class ScriptPack : DBClass
    {
    	[Prototype("Script", false, true)]
    	public ScriptInfo[] script;
    	public ScriptPack()
    	{}
    	
    	public static explicit operator ScriptPack(Enum e)
    	{
    		return Globals.GetInstanceFromDB<ScriptPack>(e);
    	}
    	
    	public static explicit operator ScriptPack(string e)
    	{
    		return Globals.GetInstanceFromDB<ScriptPack>(e);
    	}

    	/// <summary>
    	/// Keeps element order, so script[i] is list[i] as ScriptInfo.
    	/// </summary>
    	public void Set_Script(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            script = new ScriptInfo[list.Count];
            for (int i = 0; i < list.Count; i++)
                script[i] = list[i] as ScriptInfo;
        }
    }
    

    /// <summary>
    /// A key and value string pair. The field value is tagged with the Prototype name "Val", not
    /// "Value".
    /// </summary>
    public class Entry : DBClass
    {
    	[Prototype("Key", false, true)]
    	public string key;
    	[Prototype("Val", false, true)]
    	public string value;
    	public Entry()
    	{}
    	
    	public static explicit operator Entry(Enum e)
    	{
    		return Globals.GetInstanceFromDB<Entry>(e);
    	}
    	
    	public static explicit operator Entry(string e)
    	{
    		return Globals.GetInstanceFromDB<Entry>(e);
    	}
    }
    

    /// <summary>
    /// Holds the Entry pairs in a plain array. Nothing here indexes them by key, so finding a key
    /// means scanning entries.
    /// </summary>
    public class LocalizationLibrary : DBClass
    {
    	[Prototype("Entry", false, true)]
    	public Entry[] entries;
    	public LocalizationLibrary()
    	{}
    	
    	public static explicit operator LocalizationLibrary(Enum e)
    	{
    		return Globals.GetInstanceFromDB<LocalizationLibrary>(e);
    	}
    	
    	public static explicit operator LocalizationLibrary(string e)
    	{
    		return Globals.GetInstanceFromDB<LocalizationLibrary>(e);
    	}

    	/// <summary>
    	/// Replaces entries; a null list or one with Count 0 returns before any allocation.
    	/// </summary>
    	public void Set_Entry(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            entries = new Entry[list.Count];
            for (int i = 0; i < list.Count; i++)
                entries[i] = list[i] as Entry;
        }
    }
    

    /// <summary>
    /// Maps a sound name to a file name string.
    /// </summary>
    public class Sound : DBClass
    {
    	[Prototype("Name", false, true)]
    	public string name;
    	[Prototype("File", false, true)]
    	public string file;
    	public Sound()
    	{}
    	
    	public static explicit operator Sound(Enum e)
    	{
    		return Globals.GetInstanceFromDB<Sound>(e);
    	}
    	
    	public static explicit operator Sound(string e)
    	{
    		return Globals.GetInstanceFromDB<Sound>(e);
    	}
    }
    

    public class SoundList : DBClass
    {
    	[Prototype("Sound", false, true)]
    	public Sound[] sound;
    	public SoundList()
    	{}
    	
    	public static explicit operator SoundList(Enum e)
    	{
    		return Globals.GetInstanceFromDB<SoundList>(e);
    	}
    	
    	public static explicit operator SoundList(string e)
    	{
    		return Globals.GetInstanceFromDB<SoundList>(e);
    	}

    	/// <summary>
    	/// Uses as casts, so a non-Sound element becomes null rather than raising
    	/// InvalidCastException.
    	/// </summary>
    	public void Set_Sound(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            sound = new Sound[list.Count];
            for (int i = 0; i < list.Count; i++)
                sound[i] = list[i] as Sound;
        }
    }
    

    /// <summary>
    /// Research record with a DescriptionInfo, an integer production cost and an integer
    /// RPOnCompletion amount.
    /// </summary>
    public class Research : DBClass
    {
    	[Prototype("DescriptionInfo", false, true)]
    	public DescriptionInfo descriptionInfo;
    	[Prototype("ProductionCost", false, true)]
    	public int productionCost;
    	[Prototype("RPOnCompletion", false, true)]
    	public int rpOnCompletion;
    	public Research()
    	{}
    	
    	/// <summary>
    	/// Unlike every other class here, this Enum conversion is implicit. An enum value can be
    	/// assigned or passed where a Research is expected without a cast, and each such use
    	/// performs a database lookup.
    	/// </summary>
    	public static implicit operator Research(Enum e)
    	{
    		return Globals.GetInstanceFromDB<Research>(e);
    	}
    	
    	public static explicit operator Research(string e)
    	{
    		return Globals.GetInstanceFromDB<Research>(e);
    	}
    }
    

    /// <summary>
    /// Weather type identified by a Tag, with a DescriptionInfo and a Script in worldScript.
    /// </summary>
    public class Weather : DBClass
    {
    	[Prototype("WeatherTag", false, true)]
    	public Tag weatherTag;
    	[Prototype("DescriptionInfo", false, true)]
    	public DescriptionInfo descriptionInfo;
    	[Prototype("WorldScript", false, false)]
    	public Script worldScript;
    	public Weather()
    	{}
    	
    	public static explicit operator Weather(Enum e)
    	{
    		return Globals.GetInstanceFromDB<Weather>(e);
    	}
    	
    	public static explicit operator Weather(string e)
    	{
    		return Globals.GetInstanceFromDB<Weather>(e);
    	}
    }
    

    public class DBHelpers
    {
        /// <summary>
        /// Joins the enum's type name and member name with a dash, so member A of enum TAG gives
        /// "TAG-A". Enum.ToString returns the number when a value has no named member, so an
        /// undefined 7 gives "TAG-7". A null e throws on GetType.
        /// </summary>
        public static string GetDBName(Enum e)
        {
            Type e_type = e.GetType();
            return e_type.Name + "-" + e.ToString();
        }

        /// <summary>
        /// Generic form of the explicit casts, for callers that hold only the type parameter.
        /// </summary>
        public static T GetDBInstance<T>(Enum e) where T : DBClass
        {
            return Globals.GetInstanceFromDB<T>(e);
        }

        /// <summary>
        /// Maps each enum type's upper-case name to its Type, so a type named in text can be
        /// resolved. The initializer adds entries with Dictionary.Add, so a repeated key would
        /// throw when DBHelpers is first initialized.
        /// </summary>
        public static Dictionary<string, Type> enumTypes = new Dictionary<string, Type>
        {
            { "TAG", typeof(TAG) },
            { "SKILL", typeof(SKILL) },
            { "SUBSKILL", typeof(SUBSKILL) },
            { "EVENTC", typeof(EVENTC) },
            { "TRAIT_CARD", typeof(TRAIT_CARD) },
            { "RES", typeof(RES) },
            { "BUILD_REC", typeof(BUILD_REC) },
            { "ITEM_REC", typeof(ITEM_REC) },
            { "RITUAL_REC", typeof(RITUAL_REC) },
            { "RES_AMOUNT_CHART", typeof(RES_AMOUNT_CHART) },
            { "RES_REC", typeof(RES_REC) },
            { "SPELL_RECIPE", typeof(SPELL_RECIPE) },
            { "ITEM_CARGO", typeof(ITEM_CARGO) },
            { "ITEM_TECH", typeof(ITEM_TECH) },
            { "BUILDING_TECH", typeof(BUILDING_TECH) },
            { "TRADER", typeof(TRADER) },
            { "RACE", typeof(RACE) },
            { "SUBRACE", typeof(SUBRACE) },
            { "GROUP", typeof(GROUP) },
            { "SET", typeof(SET) },
            { "BEH", typeof(BEH) },
            { "FAC", typeof(FAC) },
            { "BIOME", typeof(BIOME) },
            { "TERRAIN", typeof(TERRAIN) },
            { "GOD", typeof(GOD) },
            { "SKILL_PACK", typeof(SKILL_PACK) },
            { "ACHI", typeof(ACHI) },
            { "DIFF", typeof(DIFF) },
            { "EXP_LVL", typeof(EXP_LVL) },
            { "EV_EXP", typeof(EV_EXP) },
            { "MORALE_IMPACT", typeof(MORALE_IMPACT) },
            { "SOUND_LIST", typeof(SOUND_LIST) },
            { "RESEARCH", typeof(RESEARCH) },
            { "WEATHER", typeof(WEATHER) },
            { "RAT", typeof(RAT) },
            { "XML_COLOR" , typeof(XML_COLOR) },
            { "SERVER_SETTINGS" , typeof(SERVER_SETTINGS) },
            { "GAME_SETTINGS" , typeof(GAME_SETTINGS) },
            { "VECTROSITY_ARROWS" , typeof(VECTROSITY_ARROWS) },
            { "DIFFICULTY" , typeof(DIFFICULTY) },
            { "RESOURCE_TYPE" , typeof(RESOURCE_TYPE) },
            { "NAME_COLLECTION" , typeof(NAME_COLLECTION) },
            { "ICON_TO_MODEL_LIBRARY" , typeof(ICON_TO_MODEL_LIBRARY) },
            { "ICON_TO_RECIPES_LIBRARY" , typeof(ICON_TO_RECIPES_LIBRARY) },
            { "LOC_LIBRARY" , typeof(LOC_LIBRARY) },
            { "SCRIPT_PACK" , typeof(SCRIPT_PACK) },
        };
    }
}
