/*
 * Discovers mods and answers which of their files the game should load. The first Get builds the
 * singleton and runs Initialize. Initialize collects Steam Workshop folders and subfolders of the
 * Mods directory, reads each folder's info.txt as XML, and reconciles the saved mod order with
 * what was found. The static query methods then walk that order and return paths only for mods
 * marked Allowed, in order. GetModDBOverridingFile records each requested name so GetRemainingDB
 * can skip it, so it must be called for those names first.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;

namespace Thea2.General
{
	/// <summary>
	/// XML shape of info.txt. Name, Graphic and Visibility are attributes, and Description is the
	/// element text. Each list collects repeated DB, SCRIPT, STORY_MODULE, STORY_MOD_LOC or TAG
	/// elements.
	/// </summary>
	public class ModInfo
	{
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string Name;
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string Graphic;
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public int Visibility;
		[System.Xml.Serialization.XmlTextAttribute()]
		public string Description;
		[System.Xml.Serialization.XmlElementAttribute("DB")]
		public List<string> dbRecords;
		[System.Xml.Serialization.XmlElementAttribute("SCRIPT")]
		public List<string> scriptFile;
		[System.Xml.Serialization.XmlElementAttribute("STORY_MODULE")]
		public List<string> story;
		[System.Xml.Serialization.XmlElementAttribute("STORY_MOD_LOC")]
		public List<string> storyLocalization;
		[System.Xml.Serialization.XmlElementAttribute("TAG")]
		public List<string> tags;
	}
	
	public class ModManager
	{
		private static ModManager instance;
		
		public const string info = "info.txt";
		public const string settingsFile = "settings.txt";
		
		private bool loadSuccesful = false;

		private ModSettings settings;
		private List<ModInfo> modInfo = new List<ModInfo>();
		/// <summary>
		/// Keyed by ModInfo reference, since ModInfo defines no equality of its own.
		/// </summary>
		private Dictionary<ModInfo, string> paths = new Dictionary<ModInfo, string>();

		/// <summary>
		/// Grows with every GetModDBOverridingFile call and is not cleared here, so a name stays
		/// excluded from GetRemainingDB for the singleton's life.
		/// </summary>
		private List<string> listOfRequestedDBByName = new List<string>();
		
		public ModManager()
		{
			// left empty
		}

		static public ModManager Get()
		{
			if(null == instance)
			{
				// create new instance
				instance = new ModManager();
				
				// initialize
				instance.Initialize();
			}
			
			// return instance
			return instance;
		}
		
		/// <summary>
		/// Creates the Mods folder under streaming assets if it is missing, so callers can read it
		/// right away.
		/// </summary>
		public static string GetRootPath()
		{
			string path = Application.streamingAssetsPath;
			path = Path.Combine(path,"Mods");
			if (!Directory.Exists (path)) {				
				Directory.CreateDirectory (path);
			}
			return path;
		}
		
		public static string GetSettingsPath()
		{
			string root = GetRootPath();
			string full = Path.Combine(root, settingsFile);
			return full;
		}
		
		
		public void Initialize()
		{
			string root = GetRootPath();
			
			settings = null;
			
			// check if directory exist
			string[] directories = Directory.GetDirectories(root);
			if(directories == null)
			{
				return;
			}

			// Set before the try so that only an exception thrown inside it marks the load failed.
			// A failure in a single info file is logged and skipped without failing the whole
			// load.
			loadSuccesful = true;
			
			try
			{
				settings = ModSettings.Load();
				if(settings == null)
				{
					settings = new ModSettings();
				}

				List<string> modDirectories;
				// get installed on steam
				if(SteamWorkshop.Instance != null)
				{
					modDirectories = SteamWorkshop.Instance.GetAllInstalledMods();
				}
				else
				{
					modDirectories = new List<string>();
				}

				// Workshop folders come first, so when two mods share a Name, the Name-based Find
				// calls elsewhere return the Workshop one.
				modDirectories.AddRange(directories);

				foreach(string folder in modDirectories)
				{
					// check if the info file is exist
					string infoFile = Path.Combine(folder, info);
					
					if (File.Exists(infoFile))
					{
						try
						{
							// load the file
							ModInfo newModInfo = Thea2.Common.SaveManager.LoadXMLData<ModInfo>(infoFile);
							
							// add this new mod info if load succesful
							if(newModInfo != null)
							{
								modInfo.Add(newModInfo);
								
								// store path
								paths[newModInfo] = folder;
								
								// add to order list
								if(settings.GetModOrder().Find((ModSettingsSingle o)=>{	return o.Name == newModInfo.Name; }) == null)
								{
									ModSettingsSingle s = new ModSettingsSingle();
									s.Allowed = false;
									s.Name = newModInfo.Name;
									settings.GetModOrder().Add(s);
								}
							}
						}
						catch (System.Exception e)
						{
							Debug.LogWarning ("Failed to load file " + infoFile + " " + e);
						}
					}
				}
				
				// combine them
				List<ModSettingsSingle> newModOrder = new List<ModSettingsSingle>();
				foreach(ModSettingsSingle s in settings.GetModOrder())
				{
					if(modInfo.Find((ModInfo o) => {return o.Name == s.Name;}) != null)
					{
						newModOrder.Add(s);
					}
				}
				settings.modOrder = newModOrder;
			}
			catch (System.Exception e)
			{
				loadSuccesful = false;
				Debug.LogWarning ("Mods loading failed " + e);
			}
			
		}
		
		public List<ModInfo> GetModInfo()
		{
			if(modInfo == null)
			{
				modInfo = new List<ModInfo>();
			}
			
			return modInfo;
		}
		
		public ModSettings GetModSettings()
		{
			if(settings == null)
			{
				settings = new ModSettings();
			}
			
			return settings;
		}
		public string GetPath(ModInfo mod)
		{
			if(paths.ContainsKey(mod))
			{
				return paths[mod];
			}
			return null;
		}
		
		/// <summary>
		/// Returns the folder of each allowed mod whose DB list contains the name, in mod order.
		/// The name is recorded even when no mod lists it.
		/// </summary>
		public static List<string> GetModDBOverridingFile(string name)
		{
			Get().listOfRequestedDBByName.Add(name);
			
			List<string> ret = new List<string>();
			
			// loop glrough orderings
			foreach(ModSettingsSingle order in Get().GetModSettings().GetModOrder())
			{
				ModInfo info = Get().modInfo.Find((ModInfo o)=>{ return o.Name == order.Name;});
				if(order.Allowed == true && info.dbRecords.Contains(name))
				{
					// add full path
					ret.Add(Get().GetPath(info));
				}
			}
			
			
			return ret;
		}
		
		public static List<string> GetRemainingDB()
		{
			List<string> ret = new List<string>();
			// loop glrough orderings
			foreach(ModSettingsSingle order in Get().GetModSettings().GetModOrder())
			{
				ModInfo info = Get().modInfo.Find((ModInfo o)=>{ return o.Name == order.Name;});
				if(order.Allowed == true)
				{
					// add remaining
					foreach(string s in info.dbRecords)
					{
						// alread loaded dont load it
						if(Get().listOfRequestedDBByName.Contains(s)) continue;
						
						// A file listed by several allowed mods appears once per mod.
						string full = Path.Combine(Get().GetPath(info),s);
						
						ret.Add(full);
						
					}
				}
			}
			
			return ret;
		}
		
		public static List<string> GetModdedScriptPaths()
		{
			List<string> ret = new List<string>();
			// loop glrough orderings
			foreach(ModSettingsSingle order in Get().GetModSettings().GetModOrder())
			{
				ModInfo info = Get().modInfo.Find((ModInfo o)=>{ return o.Name == order.Name;});
				if(order.Allowed == true)
				{
					foreach(string s in info.scriptFile)
					{
						string full = Path.Combine(Get().GetPath(info),s);
						ret.Add(full);	
					}
				}
			}
			return ret;
		}
		
		public static Dictionary<string, string> GetModulesNamesToPaths()
		{
			Dictionary<string, string> ret = new Dictionary<string, string>();
			// loop glrough orderings
			foreach(ModSettingsSingle order in Get().GetModSettings().GetModOrder())
			{
				ModInfo info = Get().modInfo.Find((ModInfo o)=>{ return o.Name == order.Name;});
				if(order.Allowed == true)
				{
					foreach(string s in info.story)
					{
						string full = Path.Combine(Get().GetPath(info),s);
						// Keyed by module name, so a later mod in the order replaces an earlier
						// mod's path for the same module.
						ret[s] = full;
					}
				}
			}
			return ret;
		}
	}
	
	public class ModSettingsSingle
	{
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Name;
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool Allowed;
	}
	
	public class ModSettings
	{

		[System.Xml.Serialization.XmlElementAttribute("MOD")]
		public List<ModSettingsSingle> modOrder;

		/// <summary>
		/// Excluded from the XML, so a loaded settings object starts clean.
		/// </summary>
		[System.Xml.Serialization.XmlIgnoreAttribute]
		public bool dirty = false;
		
		public ModSettings()
		{
			// left empty
		}
		
		public List<ModSettingsSingle> GetModOrder()
		{
			if(modOrder == null)
			{
				modOrder = new List<ModSettingsSingle>();
			}
			
			return modOrder;
		}
		
		public static void MakeDirty()
		{
			ModManager.Get ().GetModSettings ().dirty = true;
		}
		
		/// <summary>
		/// Writes the file on every call. The return value only reports whether MakeDirty had been
		/// called since the last save, and the flag is then cleared.
		/// </summary>
		public bool Save()
		{
			Thea2.Common.SaveManager.SaveXMLData (this, ModManager.settingsFile, ModManager.GetRootPath ());
			
			if (!dirty) {
				return false;
			}
			dirty = false;
			return true;

		}
		
		/// <summary>
		/// Initialize treats a null result as empty settings.
		/// </summary>
		public static ModSettings Load()
		{
			return Thea2.Common.SaveManager.LoadXMLData<ModSettings>(ModManager.GetSettingsPath());
		}
	}
}
