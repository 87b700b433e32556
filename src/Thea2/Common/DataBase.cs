/*
 * Loads the game's definition database from XML into the shared Globals registries. Load
 * deserializes a manifest that lists prototype files and data table files, and it chooses the
 * folder they come from. InitializeDataBaseContent, called on the object Load returns, reads the
 * prototypes to learn how element-name prefixes map to DBDef types and then parses every table
 * file twice. The first pass creates and registers one object per top-level element and applies
 * its attributes; the second fills each registered object's child elements by reflection over
 * fields tagged with Prototype, so references between objects resolve whatever order the files
 * come in. Afterwards it converts colors, reports registered objects still missing required
 * fields, and checks skill definitions, while static state (the loaded instance, the content hash,
 * the current file's root name and the required-field registry) is shared by the static loaders.
 */
using DBDef;
using System.Text;
using System.Collections.Generic;
using System;
using UnityEngine;
using System.IO;
using Thea2.Common;
using PrinoVio;
using System.Reflection;
using System.Xml.Serialization;
using Thea2.General;
using System.Xml;
using System.Linq;

namespace Thea2.Common
{
	/// <summary>
	/// Root of the manifest read by XmlSerializer: PROTOTYPE elements fill prototypes and DATA
	/// elements fill tables.
	/// </summary>
	[XmlRoot("DATA_BASE")]
	public class DataBase
	{
		/// <summary>
		/// Each entry names a prototype file under &lt;path&gt;/DataBase; LoadTypesFromPrototype
		/// reads them all before any table is parsed.
		/// </summary>
		[XmlElement("PROTOTYPE")]
		public DataBase_Prototype[] prototypes;

		/// <summary>
		/// Each entry names a table file under &lt;path&gt;/DataBase; mod files for the same name
		/// are read right after it.
		/// </summary>
		[XmlElement("DATA")]
		public DataBase_DataBaseTables[] tables;

		/// <summary>
		/// Folder the manifest was loaded from; Load overwrites it after deserialization, and every
		/// prototype and table path is built from it.
		/// </summary>
		public string path;

		/// <summary>
		/// Maps an object to its required Prototype fields not yet set; setting a field removes it,
		/// and an object with none left is removed. While it is null, registering and unregistering
		/// return at once.
		/// </summary>
		static Dictionary<object, List<FieldInfo>> requiredFieldTest;

		/// <summary>
		/// Set only by a successful Load; the static name lookups return their input unchanged
		/// while it is null.
		/// </summary>
		static public DataBase instance = null;
		/// <summary>
		/// Start time reused for two separate timing logs in InitializeDataBaseContent.
		/// </summary>
		float loadingTime = 0;

		/// <summary>
		/// Root element name of the table file being parsed, kept so warnings can say which file a
		/// line number belongs to.
		/// </summary>
		static string curentlyProcessedXMLname;

		/// <summary>
		/// Built from the hash codes of table file texts; InitializeDataBaseContent replaces it
		/// before adding to it.
		/// </summary>
		static public MHHash databaseHash = new MHHash();

		/// <summary>
		/// Prototype element name to the type name given in its Name attribute.
		/// </summary>
		private Dictionary<string, string> nameMatching = new Dictionary<string, string>();
		/// <summary>
		/// Type name to its Abbreviation attribute.
		/// </summary>
		private Dictionary<string, string> abbreviations = new Dictionary<string, string>();
		/// <summary>
		/// Abbreviation back to type name, rebuilt from abbreviations after each prototype load.
		/// </summary>
		private Dictionary<string, string> inverseAbbreviations = new Dictionary<string, string>();

		/// <summary>
		/// Type name to the key used in Globals.dataBase: the abbreviation when there is one,
		/// otherwise the prototype element name.
		/// </summary>
		private Dictionary<string, string> nameToAbbrOrSourceName = new Dictionary<string, string>();
		private HashSet<string> enumNames = new HashSet<string>();
		
		/// <summary>
		/// XmlSerializer needs a public parameterless constructor to create the root object.
		/// </summary>
		public DataBase()
		{

		}

		/// <summary>
		/// Returns the deserialized manifest and makes it the static instance, or null when the XML
		/// cannot be deserialized. A missing file throws from the StreamReader constructor, which
		/// sits outside the try.
		/// </summary>
		public static DataBase Load(string fileNme)
		{
			string path = null;
			// A preferred database is used only if some available version's hash storage, as a
			// string, equals the stored preference.
			if (PlayerPrefs.HasKey("PreferredDatabase"))
			{
				string preffered = PlayerPrefs.GetString("PreferredDatabase");
				DBVersionRecord record =
					DBVersionControl.GetAvaliableVersions().Find((DBVersionRecord o) =>
					{
						return o.dbHash.storage.ToString() == preffered;
					});
				
				// Example: preference "X" with a matching record gives
				// <StreamingAssets>/DataHistory/X as the folder.
				if (record != null)
				{
					path = Application.streamingAssetsPath;
					path = Path.Combine(path, "DataHistory");
					path = Path.Combine(path, preffered);
					Globals.SetDynamicData("DB version", preffered);
				}
			}

			// Reached both when no preference exists and when the preference matches no available
			// version.
			if (path == null)
			{
				path = Application.streamingAssetsPath;
				Globals.SetDynamicData("DB version", "UI_CURRENT");
			}
			string loadPath = Path.Combine(path, fileNme);

			using (StreamReader reader = new StreamReader(loadPath, Encoding.UTF8))
			{
				XmlSerializer dserrializer = new XmlSerializer(typeof(DataBase));

				try
				{
					DataBase db = dserrializer.Deserialize(reader) as DataBase;
					// instance is assigned only after deserialization succeeds, so a failed load
					// leaves the earlier database in place.
					instance = db;
					// Stored so InitializeDataBaseContent can find the DataBase subfolder next to
					// the manifest.
					instance.path = path;
					return db;
					

				}
				catch (System.Exception e)
				{
					Debug.LogError("[ERROR]Loading database definition failed: " + e);
				}
			}
			return null;
		}

		/// <summary>
		/// Needs path, prototypes and tables from Load. Order matters: prototype maps first, then
		/// the roots pass over every file, then the bodies pass over every file, then
		/// Globals.InitializeAfterData, colors, the required-field report and the skill checks.
		/// </summary>
		public void InitializeDataBaseContent()
		{
			// Reset so reinitializing does not add a second round of hash codes to the first.
			databaseHash = new MHHash();
			if (Globals.IsDataBaseInitialized())
			{
				Globals.CleanUpGlobals();
			}
			loadingTime = Time.realtimeSinceStartup;
			// Must run before either pass, since both resolve element prefixes through
			// nameMatching and inverseAbbreviations.
			LoadTypesFromPrototype(false);
			List<string> allDataTableFiles = new List<string>();

			string filePath = null;
			string oneData = null;

			try
			{
				// The list order is base table, then that table's mod overrides, then the next
				// table; both passes walk it in this order, so later files win where they set the
				// same thing.
				foreach (DataBase_DataBaseTables filesToInclude in tables)
				{
					filePath = Path.Combine(path, "DataBase");
					filePath = Path.Combine(filePath, filesToInclude.name);
					oneData = File.ReadAllText(filePath);
					allDataTableFiles.Add(oneData);
					// Each returned entry is treated as a folder holding a file with the table's
					// name.
					foreach (string file in ModManager.GetModDBOverridingFile(filesToInclude.name))
					{
						filePath = file;
						filePath = Path.Combine(file, filesToInclude.name);
						if (!File.Exists(filePath))
						{
							Debug.LogWarning("Mod file does not exists at: " + filePath);
							continue;
						}

						oneData = File.ReadAllText(filePath);
						allDataTableFiles.Add(oneData);

					}
				}
				// Entries here are full file paths, used without adding a table name.
				foreach (string file in ModManager.GetRemainingDB())
				{
					filePath = file;

					if (!File.Exists(filePath))
					{
						Debug.LogWarning("Mod file does not exists at: " + filePath);
						continue;
					}

					oneData = File.ReadAllText(filePath);
					allDataTableFiles.Add(oneData);
				}
			}
			catch (System.Exception e)
			{
				// One failing read ends collection of the remaining files, but texts already read
				// are still parsed below.
				Debug.LogError("[ERROR]Exception during loading file: " + filePath + ": " + e);
			}

			// Roots pass: creates and registers every top-level instance so the bodies pass can
			// refer to any of them.
			foreach (string allData in allDataTableFiles)
			{
				// With no resolver, the reader does not fetch external resources referenced by the
				// XML.
				XmlTextReader reader = new XmlTextReader(new StringReader(allData));
				reader.XmlResolver = null;
				// Reads forward to the first node that has a name and takes that as the file's
				// root name.
				string rootName = reader.Name;
				while (string.IsNullOrEmpty(rootName))
				{
					reader.Read();
					rootName = reader.Name;
				}
				curentlyProcessedXMLname = rootName;

				// this prevent attempt to change game digits by modifying hash...  Attempt only
				if (!rootName.EndsWith("-NO_HSH")){
					// Files whose root name ends with "-NO_HSH" do not affect the hash; all others
					// add their whole text's hash code.
					databaseHash += allData.GetHashCode();
				}

				if (HoneyDebug.Get().loadingPerformance) LogUtils.Log("Instance Roots", "Started collection: "+ rootName);

				// Each element seen here is handed to LoadRoots, which reads through to its end
				// tag, so this loop only meets top-level instances.
				while (reader.Read())
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							{
								LoadRoots(reader);
							}
							break;
						case XmlNodeType.Text:
							{
								Debug.Log(reader.Value);
							}
							break;
						case XmlNodeType.EndElement:

							// Only the root's own end tag goes unlogged.
							if (reader.Name != rootName)
	                        {
								Debug.Log("</" + reader.Name + ">");
							}
							break;
					}
				}

			}

			if (HoneyDebug.Get().loadingPerformance) LogUtils.PrintLog("Instance Roots", true, false);

			Debug.Log("Database Hash: " + databaseHash);

			// Bodies pass over the same texts in the same order; because every object already
			// exists, a Value reference resolves even if it names an object defined in a later
			// file. If a mod redefined an instance, only the last object registered remains, and
			// each file's body, base first, is applied to that one object.
			foreach (string allData in allDataTableFiles)
			{
				XmlTextReader reader = new XmlTextReader(new StringReader(allData));
				reader.XmlResolver = null;
				// read root data of 
				string rootName = reader.Name;
				while (string.IsNullOrEmpty(rootName))
				{
					reader.Read();
					rootName = reader.Name;
				}
				curentlyProcessedXMLname = rootName;

				while (reader.Read())
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							{
								LoadBodies(reader);
							}
							break;
						case XmlNodeType.Text:
							{
								Debug.Log(reader.Value);
							}
							break;
						case XmlNodeType.EndElement:

							if (reader.Name != rootName)
							{
								Debug.Log("</" + reader.Name + ">");
							}
							break;
					}
				}

			}


			// Runs only after both passes, when all objects are filled.
			Globals.InitializeAfterData();
			PostLoadFactory();

			// Stays empty unless requiredFieldTest was created and some required field was never
			// set.
			if (requiredFieldTest != null && requiredFieldTest.Count > 0)
			{
				foreach (KeyValuePair<object, List<FieldInfo>> el in requiredFieldTest)
				{
					StringBuilder errorString = new StringBuilder();

					Type elType = el.Key.GetType();
					// The object's name is found by searching its type's dictionary for the object
					// itself; when the search finds no name a placeholder is used.
					Dictionary<string, object> db = Globals.GetTypeInstancesDictionaryFromDB_ByType(elType);
					KeyValuePair<string, object> valProvider = db.FindInDictionary(el.Key);
					string elName = valProvider.Key;
					if (string.IsNullOrEmpty(valProvider.Key))
					{
						elName = ">NO-NAME:INTERNAL<";
					}
					errorString.Append("Object " + elName + " is missing " + el.Value.Count + " required fields \n");
					foreach (FieldInfo fieldInfo in el.Value)
					{
						errorString.Append(fieldInfo.Name + "\n");
					}

					// The report is built for every entry but only logged when the
					// loadingPerformance flag is on.
					if (HoneyDebug.Get().loadingPerformance) UnityEngine.Debug.LogWarning(errorString);
				}
			}

			if (HoneyDebug.Get().loadingPerformance) Debug.Log("Loading database content took: " + (Time.realtimeSinceStartup - loadingTime));
			loadingTime = Time.realtimeSinceStartup;
			// Timed separately from loading.
			ChceckDatabaseTypes();
			if (HoneyDebug.Get().loadingPerformance) UnityEngine.Debug.Log("Additional Checking took: " + (Time.realtimeSinceStartup - loadingTime));
		}

		/// <summary>
		/// Turns a type name into its abbreviation. When the string contains "DBDef." its first six
		/// characters, the length of that prefix, are dropped; the rest is mapped through
		/// abbreviations, and anything without an entry comes back as it is. Example:
		/// "DBDef.XmlColor" with abbreviation "CLR" gives "CLR".
		/// </summary>
		public static string GetDBName(string s)
		{
			if (DataBase.instance != null)
			{
				if (!String.IsNullOrEmpty(s))
				{
					if (s.Contains("DBDef."))
	                {
						s = s.Substring(6);
	                }
					if (DataBase.instance.abbreviations.ContainsKey(s))
					{
						return DataBase.instance.abbreviations[s];
					}
				}
			}

			/// default... 
			return s;
		}

		/// <summary>
		/// This method will touch only name matching one, for other abbreviations are used on the javessce side.
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		public static string SmallNameToAbbrevationFull(string s)
		{
			// Same prefix handling as GetDBName, but maps through nameToAbbrOrSourceName, so a
			// type without an abbreviation yields its prototype element name instead of itself.
			if (DataBase.instance != null)
			{
				if (!String.IsNullOrEmpty(s))
				{
					if (s.Contains("DBDef."))
					{
						s = s.Substring(6);
					}
					if (DataBase.instance.nameToAbbrOrSourceName.ContainsKey(s))
					{
						return DataBase.instance.nameToAbbrOrSourceName[s];
					}
				}
			}

			/// default... 
			return s;
		}

		/// <summary>
		/// Maps a prototype element name to the type name from its Name attribute, after the same
		/// prefix handling; unknown names come back unchanged.
		/// </summary>
		public static string GetCodeName(string s)
		{
			if (DataBase.instance != null)
			{
				if (!String.IsNullOrEmpty(s))
				{
					if (s.Contains("DBDef."))
					{
						s = s.Substring(6);
					}
					if (DataBase.instance.nameMatching.ContainsKey(s))
					{
						return DataBase.instance.nameMatching[s];
					}
				}
			}

			/// default... 
			return s;
		}

		/// <summary>
		/// Bodies pass for one top-level element: finds the object the roots pass registered under
		/// this exact element name and fills it from the child elements. Nothing is created here,
		/// so an element the roots pass could not create is reported and skipped.
		/// </summary>
		private void LoadBodies(XmlTextReader reader)
		{
			string instanceName = reader.Name;
			bool isEmptyElement = reader.IsEmptyElement;

			// The text before the first '-' is the type key, e.g. "CLR-RED" gives "CLR".
			int index = instanceName.IndexOf("-");
			string instanceType = null;

			// When the name has no prefix, or starts with '-', instanceType stays null and the
			// entry is skipped.
			if (index <= 0)
			{ // not found
				Debug.Log("Instance should have name, but instead its just named:" + instanceName);
				return;
			}
			else
			{
				instanceType = instanceName.Substring(0, index);
			}


			// The object must have been registered under its prefix and full element name by
			// LoadRoots.
			object instance = null;
			// We need to have this type in database!
			if (Globals.dataBase.ContainsKey(instanceType) && Globals.dataBase[instanceType].ContainsKey(instanceName))
			{
				instance = Globals.dataBase[instanceType][instanceName];
			}
			else
			{
				Debug.LogError("[ERROR]Missing type " + instanceType + " for " + instanceName);
				return;
			}



			// The prefix is tried as an abbreviation first, then as a prototype element name; if
			// neither matches, the prefix itself is taken as the type name.
			string typeName = instanceType;
			if (inverseAbbreviations.ContainsKey(instanceType))
			{
				typeName = inverseAbbreviations[instanceType];
			}
			else if (nameMatching.ContainsKey(instanceType))
			{
				typeName = nameMatching[instanceType];
			}

			Type type = null;
			try
			{
				// With throwOnError set, a missing type throws TypeLoadException, caught below.
				// Without an assembly name, Type.GetType searches only the calling assembly and
				// mscorlib.
				type = Type.GetType("DBDef." + typeName, true);
			}
			catch (TypeLoadException e)
			{
				Debug.LogError("[ERROR]Type does not exists: " + typeName + " " + e);
				return;
			}

			if (instance != null)
			{
				// false selects the body branch, which reads child elements and ignores
				// attributes.
				Load(type, instance, reader, false);
			}
			else
			{
				Debug.LogError("[ERROR]Tried to fill object which does not exists at body stage! " + instanceType + ":" + instanceName);
				return;
			}




			// In case empty element we want to ommit any node tricks ...

			if (!isEmptyElement)
			{
				// Moves to the element's end tag if Load stopped short of it; when the reader
				// already sits on that end tag the name matches and nothing is read.
				while (reader.Name != instanceName && reader.Read())
				{
					if (reader.NodeType == XmlNodeType.EndElement && reader.Name == instanceName)
					{
						// We found the </Instance>
						break;
					}
				}
			}
		}

		/// <summary>
		/// Roots pass for one top-level element: creates a fresh object of the resolved type,
		/// applies the element's attributes, and registers it in Globals.dataBase under the prefix
		/// and full element name and in Globals.pureDB under the full name. Registering the same
		/// name again replaces the earlier object.
		/// </summary>
		private void LoadRoots(XmlTextReader reader)
		{
			string instanceName = reader.Name;
			bool isEmptyElement = reader.IsEmptyElement;

			// Same prefix rule as LoadBodies; the registry key below is this prefix as written,
			// not the full type name.
			int index = instanceName.IndexOf("-");
			string instanceType = null;

			if (index <= 0)
			{ // not found
				Debug.Log("Instance should have name, but instead its just named:" + instanceName);
				return;
			}
			else
			{
				instanceType = instanceName.Substring(0, index);
			}

			string typeName = instanceType;
			if (inverseAbbreviations.ContainsKey(instanceType))
			{
				typeName = inverseAbbreviations[instanceType];
			}
			else if (nameMatching.ContainsKey(instanceType))
			{
				typeName = nameMatching[instanceType];
			}

			Type type = null;
			object instance = null;
			try
			{
				type = Type.GetType("DBDef." + typeName, true);
				// Only TypeLoadException is caught here; any other failure while creating or
				// registering propagates out of InitializeDataBaseContent.
				instance = Activator.CreateInstance(type);
				RegisterObjectForFieldCheck(instance);
			}
			catch (TypeLoadException e)
			{
				Debug.LogError("[ERROR] Type does not exists: " + typeName + " " + e);
				return;
			}

			if (instance != null)
			{
				Load(type, instance, reader, true);
				if (!Globals.dataBase.ContainsKey(instanceType))
				{
					Globals.dataBase[instanceType] = new Dictionary<string, object>();
				}
				// The full element name is the key FindInstance later looks up from a Value
				// attribute.
				Globals.dataBase[instanceType][instanceName] = instance;
				Globals.pureDB[instanceName] = instance;
				(instance as DBClass).dbName = instanceName;
				// Names with exactly one '-' whose prefix is a key of DBHelpers.enumTypes are also
				// indexed by enum value, so "ABC-ONE" goes under the value parsed from "ONE"; a
				// suffix that is not a member is ignored.
				String[] splitData = instanceName.Split('-');
				if (splitData.Length == 2 && DBDef.DBHelpers.enumTypes.ContainsKey(splitData[0]))
				{

					Type enumType = DBDef.DBHelpers.enumTypes[splitData[0]];

					if (!Globals.typeDataBase.ContainsKey(enumType))
						Globals.typeDataBase[enumType] = new Dictionary<Enum, object>();

					try
					{
						Enum enumValue = Enum.Parse(enumType, splitData[1]) as Enum;
						Globals.typeDataBase[enumType][enumValue] = instance;
					}
					catch { }
				}

			}

			// In case empty element we want to ommit any node tricks ...

			if (!isEmptyElement)
			{
				while (reader.Name != instanceName && reader.Read())
				{
					if (reader.NodeType == XmlNodeType.EndElement && reader.Name == instanceName)
					{
						// We found the </Instance>
						break;
					}
				}
			}
		}


		/// <summary>
		/// 
		/// Assumption: reader for sure is at the container element - established from call when load occurs 
		/// There will be Elements with Attribute Name in: It should be called only from
		/// the Load for schema
		/// 
		///  <PROTOTYPE Name="DBDef.XmlColor">
		///	</PROTOTYPE>
		///
		/// </summary>
		public void LoadTypesFromPrototype(bool saveAsClass)
		{
			// New maps for each prototype load; nameToAbbrOrSourceName and inverseAbbreviations
			// are only added to, not cleared.
			nameMatching = new Dictionary<string, string>();
			abbreviations = new Dictionary<string,string>();
			Dictionary<string, List<String>> enums = new Dictionary<string, List<string>>();
			HashSet<string> typeList = new HashSet<string>();

			StringWriter enumWritter = new StringWriter();
			StringWriter classWritter = new StringWriter();

			List<string> allProtTables = new List<string>();
			// An unreadable prototype file is logged and skipped; the others still load.
			foreach (DataBase_Prototype filesToInclude in prototypes)
			{
				try
				{
					string path = Path.Combine(this.path, "DataBase");
					path = Path.Combine(path, filesToInclude.name);
					string protData = File.ReadAllText(path);

					allProtTables.Add(protData);
				}
				catch (System.Exception e)
				{
					Debug.LogError("[ERROR]Exception during loading file: " + filesToInclude.name + ": " + e);
				}
			}

			// 1. First collect only by name, and matching Name abbreviation to corect name... 
			foreach (string prot in allProtTables)
			{
				XmlTextReader reader = new XmlTextReader(new StringReader(prot));
				reader.XmlResolver = null;
				// Reads up to the first element or first node with attributes; the loop below then
				// reads past it, so its children are what get taken as type declarations.
				while (reader.NodeType != XmlNodeType.Element && !reader.HasAttributes)
				{
					reader.Read();
				}
				while (reader.Read())
				{
					string readerName = reader.Name;
					bool isNotEmptyElement = !reader.IsEmptyElement;
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							{
								// Each child element declares one type; reading then skips to its
								// end tag so nested content is not taken as further declarations.
								LoadType(reader, nameMatching, abbreviations, enums, typeList);
								if (isNotEmptyElement)
								{
									while (reader.Read())
									{
										if (reader.NodeType == XmlNodeType.EndElement && reader.Name == readerName)
										{
											break;
										}
									}
								}
							}
								break;
						case XmlNodeType.Text:
							{
								Debug.Log(reader.Value);
							}
							break;
						case XmlNodeType.EndElement:
							break;
					}
				}
			}
			// Two types with the same abbreviation leave only one of them in inverseAbbreviations.
			foreach (KeyValuePair<string, string> p in abbreviations)
			{
				inverseAbbreviations[p.Value] = p.Key;
			}
		}

		/// <summary>
		/// Records one prototype declaration. Example: &lt;COLOR Name="XmlColor"
		/// Abbreviation="CLR"/&gt; sets nameMatching["COLOR"]="XmlColor",
		/// abbreviations["XmlColor"]="CLR" and nameToAbbrOrSourceName["XmlColor"]="CLR"; without
		/// the abbreviation the last becomes "COLOR". An element with no attributes records
		/// nothing; one without Name returns 1 after reading to its end tag, otherwise 0 is
		/// returned.
		/// </summary>
		public int LoadType(XmlTextReader reader,
														Dictionary<string, string> nameMatching,
														Dictionary<string, string> abbreviations,
														Dictionary<string, List<string>> enums,
														HashSet<string> typeList
							)
		{
			string readerName = reader.Name;

			if (reader.HasAttributes)
			{
				string type = reader.GetAttribute("Name");
				if (type != null)
				{
					nameMatching[reader.Name] = type;
					typeList.Add(type);
				}
				else
				{
					Debug.LogError("[ERROR]Missing type name for " + reader.Name);
					while (reader.Read())
					{
						if (reader.NodeType == XmlNodeType.EndElement && reader.Name == readerName)
						{
							// We found the </Instance>
							break;
						}
					}
					return 1;
				}

				string short_name = reader.GetAttribute("Abbreviation");

				if (short_name != null)
				{
					abbreviations[type] = short_name;
					nameToAbbrOrSourceName[type] = short_name;
					// Instance names are split at the first '-' to find the type key, so a key
					// containing '-' would be cut short.
					if (short_name.Contains("-"))
					{
						Debug.Log(type + " uses abbreviation which contains '-' confusing later searches :" + short_name);
					}
				}
				else
				{
					nameToAbbrOrSourceName[type] = reader.Name;
					if (reader.Name.Contains("-"))
					{
						Debug.Log(reader.Name + " contains '-' confusing later searches, use abbreviation to shorten it");
					}
				}
			}

			return 0;
		}

		/// <summary>
		/// Ignores all of its arguments and returns 0.
		/// </summary>
		public int CreateType(XmlTextReader reader,
													Dictionary<string, string> nameMatching,
													Dictionary<string, string> abbreviations,
													Dictionary<string, List<string>> enums,
													HashSet<string> typeList,
													StringWriter enumWritter, StringWriter classWritter,
													bool saveAsClass
													)
		{
			return 0;
		}


		/// <summary>
		/// Builds C# source for a Set_&lt;readerName&gt;(List&lt;object&gt;) method, the name
		/// LoadInstanceRow invokes for array fields; the generated method leaves the array
		/// untouched for a null or empty list and otherwise copies each item with an 'as' cast.
		/// </summary>
		private string ProduceSetterForObject(string arrayName, string type, string readerName)
		{
			string oneOffset = "\t";
			string newLine = "\r\n";
			string retVal = oneOffset + oneOffset +
							"public void Set_" + readerName + "(List<object> list) " + newLine +
							oneOffset + oneOffset + "{ " + newLine +
							oneOffset + oneOffset + oneOffset + "if (list == null || list.Count == 0) " +
															"return; " + newLine +
							oneOffset + oneOffset + oneOffset + arrayName + " = new " + type +
															"[list.Count]; " + newLine +
							oneOffset + oneOffset + oneOffset +
															"for(int i=0; i < list.Count; i++) " + newLine +
							oneOffset + oneOffset + oneOffset +
															"{ " + newLine +
							oneOffset + oneOffset + oneOffset + oneOffset + arrayName +
															"[i] = list[i] as " + type + "; " + newLine +
							oneOffset + oneOffset + oneOffset + "} " + newLine +
							oneOffset + oneOffset + "} " + newLine;
			return retVal;
		}

		/// <summary>
		/// Same generated setter as ProduceSetterForObject, but each item is cast directly, since
		/// 'as' cannot target a non-nullable value type.
		/// </summary>
		private string ProduceSetterForStruct(string arrayName, string type, string readerName)
		{
			string oneOffset = "\t";
			string newLine = "\r\n";
			string retVal = oneOffset + oneOffset +
							"public void Set_" + readerName + "(List<object> list) " + newLine +
							oneOffset + oneOffset + "{ " + newLine +
							oneOffset + oneOffset + oneOffset + "if (list == null || list.Count == 0) " +
															"return; " + newLine +
							oneOffset + oneOffset + oneOffset + arrayName + " = new " + type +
															"[list.Count]; " + newLine +
							oneOffset + oneOffset + oneOffset +
															"for(int i=0; i < list.Count; i++) " + newLine +
							oneOffset + oneOffset + oneOffset +
															"{ " + newLine +
							oneOffset + oneOffset + oneOffset + oneOffset + arrayName +
															"[i] = (" + type + ")list[i]; " + newLine +
							oneOffset + oneOffset + oneOffset + "} " + newLine +
							oneOffset + oneOffset + "} " + newLine;
			return retVal;
		}

		/// <summary>
		/// Builds source for two explicit conversions into typeName, from an Enum and from a
		/// string, both calling Globals.GetInstanceFromDB.
		/// </summary>
		private string ProduceExplicitConverter(string typeName)
		{

			string oneOffset = "\t";
			string newLine = "\r\n";
			string retVal = oneOffset + oneOffset +
							"public static explicit operator " + typeName + "(System.Enum e) " + newLine +
							oneOffset + oneOffset + "{ " + newLine +
							oneOffset + oneOffset + oneOffset +
							"return Globals.GetInstanceFromDB<" + typeName + ">(e);" +
															newLine +
							oneOffset + oneOffset + "} " + newLine;

			retVal += oneOffset + oneOffset +
							"public static explicit operator " + typeName + "(string e) " + newLine +
							oneOffset + oneOffset + "{ " + newLine +
							oneOffset + oneOffset + oneOffset +
							"return Globals.GetInstanceFromDB<" + typeName + ">(e);" +
															newLine +
							oneOffset + oneOffset + "} " + newLine;

			return retVal;
		}


		/// <summary>
		/// Adds every public field whose Prototype attribute has required set; fields set later are
		/// removed through UnregisterFieldFromCheck, and whatever remains is reported after
		/// loading.
		/// </summary>
		public static void RegisterObjectForFieldCheck(object o)
		{
			if (requiredFieldTest == null || o == null)
			{
				return;
			}

			Type type = o.GetType();
			FieldInfo[] fields = type.GetFields();

			for (int i = 0; i < fields.Length; i++)
			{
				// When several attributes come back, the first that is a Prototype is used.
				object[] at = fields[i].GetCustomAttributes(typeof(Prototype), false);
				if (at.Length == 0)
				{
					continue;
				}
				Prototype pr = null;
				if (at.Length == 1)
				{
					pr = at[0] as Prototype;
				}
				else
				{
					foreach (object pro in at)
					{
						pr = pro as Prototype;
						if (pr != null)
							break;
					}
				}
				if (pr != null && pr.required)
				{
					// it must exist to not throw exception
					if (!requiredFieldTest.ContainsKey(o))
					{
						requiredFieldTest[o] = new List<FieldInfo>();
					}
					requiredFieldTest[o].Add(fields[i]);
				}
			}
		}

		/// <summary>
		/// Removing the last missing field drops the object entirely, so the report lists only
		/// objects with fields still unset.
		/// </summary>
		public static void UnregisterFieldFromCheck(object o, FieldInfo fi)
		{
			if (requiredFieldTest == null || o == null || fi == null)
			{
				return;
			}

			if (requiredFieldTest.ContainsKey(o))
			{
				if (requiredFieldTest[o].Contains(fi))
				{
					requiredFieldTest[o].Remove(fi);
					if (requiredFieldTest[o].Count == 0)
					{
						requiredFieldTest.Remove(o);
					}
				}
			}
		}

		/// <summary>
		/// Converts every XmlColor into a UnityEngine.Color, stored by dbName and, for enum-backed
		/// names, also by enum value.
		/// </summary>
		public static void PostLoadFactory()
		{
			// First we need to create colors...

			var colors = Globals.GetTypeFromDB<XmlColor>();

			foreach (var c in colors)
			{
				UnityEngine.Color color;
				if (!String.IsNullOrEmpty(c.hex))
				{
					// hex is read as RRGGBBAA. Example "FF8000FF": bytes 0xFF, 0x80, 0x00, 0xFF
					// give r 255, g 128, b 0, a 255. A six-digit "FF8000" becomes 0x00FF8000, i.e.
					// r 0, g 255, b 128, a 0.
					UInt32 hexConvert = System.Convert.ToUInt32(c.hex, 16);
					Color32 col = new Color32((byte)(hexConvert >> 24),
																		(byte)((hexConvert >> 16) & 0xFF),
																		(byte)((hexConvert >> 8) & 0xFF),
																		(byte)((hexConvert) & 0xFF)
																	);
					color = col;
				}
				else
				{
					// Without hex, the float components are used as they are.
					color = new UnityEngine.Color(c.r, c.g, c.b, c.a);
				}

				Globals.GetFactoryResultsDictionary<UnityEngine.Color>()[c.dbName] = color;

				try
				{
					var splitData = c.dbName.Split('-');
					// Throws for a prefix that is not an enum type key or a suffix that is not a
					// member; the catch leaves such colors keyed only by name.
					Type enumType = DBHelpers.enumTypes[splitData[0]];
					Enum enumValue = Enum.Parse(enumType, splitData[1]) as Enum;
					Globals.GetFactoryEnumResultsDictionary<UnityEngine.Color>()[enumValue] = color;
				}
				catch { }

			}
		}

		/// <summary>
		/// header true (roots pass) applies only the element's attributes, then reads to its end
		/// tag; false (bodies pass) reads the child elements and ignores attributes. An empty
		/// element has nothing to read in the body branch.
		/// </summary>
		static void Load(Type type, object instance, XmlTextReader reader, bool header)
		{
			Dictionary<string, FieldInfo> instanceFields = GetFieldInfoDictionary(type);
			Dictionary<string, MethodInfo> instanceMethods = GetMethodInfoDictionary(type);

			//This is element which started the instance generation! so its some node which belongs, to this curent instance (type instance)
			string element = reader.Name;
			bool isEmptyElement = reader.IsEmptyElement;

			if (header)
			{
				LoadCurentInstance(type, instance, reader, instanceFields);
				// there can be only attributes and empty element... of course we check...

				if (!isEmptyElement)
				{
					try
					{
						// Leaves the reader on the instance's end tag, so the caller's skip loop
						// reads nothing more.
						while (reader.Read())
						{
							if (reader.NodeType == XmlNodeType.EndElement && reader.Name == element)
							{
								// We found the </Instance>
								break;
							}
						}
					}
					catch (Exception e)
					{
						Debug.LogError("[ERROR]XML exception for " + element + " as " + e);
					}

				}


			}
			else // its body.. Load the instances and save to variables, we must assume its named by element name of row. 
			{
				if (!isEmptyElement)
				{
					LoadInstanceRow<object>(instance, reader, instanceFields, instanceMethods);
				}
			}

			
		}

		/// <summary>
		/// Keys are Prototype names, not field names: XML tags and attributes are matched against
		/// these, and public fields without a Prototype attribute cannot be loaded. Reflection runs
		/// again on every call.
		/// </summary>
		static Dictionary<string, FieldInfo> GetFieldInfoDictionary(Type type)
		{
			FieldInfo[] fields = type.GetFields();
			Dictionary<string, FieldInfo> retVal = new Dictionary<string, FieldInfo>();

			for (int i = 0; i < fields.Length; i++)
			{
				object[] at = fields[i].GetCustomAttributes(typeof(Prototype), false);
				if (at.Length == 0)
				{
					continue;
				}
				Prototype pr = null;
				if (at.Length == 1)
				{
					pr = at[0] as Prototype;
				}
				else
				{
					foreach (object pro in at)
					{
						pr = pro as Prototype;
						if (pr != null)
							break;
					}
				}
				if (pr != null)
				{
					// it must exist to not throw exception
					retVal[pr.name] = fields[i];
				}

			}

			return retVal;
		}

		/// <summary>
		/// Indexes public methods by name; overloads collapse to whichever comes last.
		/// </summary>
		static Dictionary<string, MethodInfo> GetMethodInfoDictionary(Type type)
		{
			MethodInfo[] methods = type.GetMethods();
			Dictionary<string, MethodInfo> retVal = new Dictionary<string, MethodInfo>();

			for (int i = 0; i < methods.Length; i++)
			{
				retVal[methods[i].Name] = methods[i];
			}

			return retVal;
		}


		/// <summary>
		/// Reads the children of the current element up to its end tag and stores each into the
		/// field whose Prototype name matches the tag. Scalar fields are set at once; array items
		/// are collected per tag and handed to the type's Set_&lt;tag&gt; method after the loop. A
		/// child with content is loaded recursively into the value just created or found, which for
		/// a found reference is the shared registered object.
		/// </summary>
		private static void LoadInstanceRow<T>(T instance, XmlTextReader reader, Dictionary<string, FieldInfo> instanceFields, Dictionary<string, MethodInfo> instanceMethods)
		{
			if (reader.IsEmptyElement)
			{
				return;
			}
			string element = reader.Name;
			Dictionary<string, List<object>> dbArrays = new Dictionary<string, List<object>>();

			while (reader.Read())
			{
				string name = reader.Name;
				if (reader.NodeType == XmlNodeType.EndElement && name == element)
				{
					break;
				}
				// Text, comments and child end tags are passed over.
				if (reader.NodeType != XmlNodeType.Element)
				{
					continue;
				}
				bool isNotEmpty = !reader.IsEmptyElement;
				// An unknown tag is only logged; its children are still read by this loop and
				// matched against this object's fields.
				if (!instanceFields.ContainsKey(name))
				{
					Debug.LogWarning("[DB]Missing field named: " + name + " for " + instance.GetType() + "(" + curentlyProcessedXMLname + " ln:" + ((IXmlLineInfo)reader).LineNumber + ")");
				}
				else
				{
					FieldInfo fi = instanceFields[name];
					object value = null;

					// Repeated tags for an array field build up one list in document order.
					if (fi.FieldType.IsArray)
					{
						// We need to add this element to array...

						if (!dbArrays.ContainsKey(name))
						{
							dbArrays[name] = new List<object>();
						}
						value = CreateOrFindInstance(reader, instanceFields);
						dbArrays[name].Add(value);
					}
					else
					{
						value = CreateOrFindInstance(reader, instanceFields);
						fi.SetValue(instance, value);
					}

					// Counts as set even when the value came back null.
					UnregisterFieldFromCheck(instance, fi);
					if (value != null && isNotEmpty)
					{
						// CreateInstance leaves the reader on the last attribute; moving back to
						// the element lets the recursive call read its name and children.
						if (reader.NodeType == XmlNodeType.Attribute) reader.MoveToElement();
						Type instanceType = fi.FieldType;
						if (instanceType.IsArray)
						{
							instanceType = instanceType.GetElementType();
						}
						// The child's field map comes from the declared field type (the element
						// type for arrays), not the runtime type of the value.
						Dictionary<string, FieldInfo> childInstanceFields = GetFieldInfoDictionary(instanceType);
						Dictionary<string, MethodInfo> childInstanceMethods = GetMethodInfoDictionary(instanceType);
						LoadInstanceRow<object>(value, reader, childInstanceFields, childInstanceMethods);
					}
				}


			}

			if (dbArrays.Count > 0)
			{
				foreach (KeyValuePair<string, List<object>> el in dbArrays)
				{
					// Example: items under tag "ITEM" are passed as one List<object> to Set_ITEM;
					// a type without that method keeps its array unset.
					string arrayMetodName = "Set_" + el.Key;
					if (instanceMethods == null || !instanceMethods.ContainsKey(arrayMetodName))
					{
						Debug.LogWarning("[DB]Missing method " + arrayMetodName + " in type");
						continue;
					}

					MethodInfo miSetArray = instanceMethods[arrayMetodName];

					object[] args = { el.Value };

					try
					{
						miSetArray.Invoke(instance, args);
					}
					catch (Exception e)
					{
						// Logged per array; the other arrays are still set.
						Debug.LogError(reader.Name + " ,method " + arrayMetodName + " ,value " + instance + " ,invoke error " + e);
					}
				}
			}
		}

		/// <summary>
		/// Should be called when """we know""" that next value must be new instance of field, with same name as field...
		/// It always Will be called when we are at the node with same name as next instance should be. The body, which point is either </Instance: or empty .../>
		/// would break convention if it will not move us to next tag. Always we must assume that it touch only next tag, or lazy empty tag only
		/// </summary>
		/// <param name="reader"></param>
		/// <param name="parentFields"></param>
		/// <returns></returns>
		private static object CreateOrFindInstance(XmlTextReader reader, Dictionary<string, FieldInfo> parentFields)
		{
			// Decision order: a string field takes the Value attribute as is (null when absent);
			// an enum or primitive converts Value; a class field with no Value gets a new object
			// built from the attributes, an empty Value gives null, and any other Value is looked
			// up as an existing instance name.
			string readerName = reader.Name;
			FieldInfo fi = parentFields.ContainsKey(readerName) ? parentFields[readerName] : null;

			if (fi == null)
			{
				// Apparently there are some mistakes on the side of the XML and that something is not exists in DBDef
				Debug.LogWarning("[DB]Missing field named: " + readerName + "(" + curentlyProcessedXMLname + " ln:" + ((IXmlLineInfo)reader).LineNumber + ")");
				return null;
			}

			Type field  =  fi.FieldType;
			if (field.IsArray)
			{
				field = field.GetElementType();
			}
			// Class type here which should be considered string
			if (typeof(string) == field)
			{
				string sVal = reader.GetAttribute("Value");
				return sVal;
			}

			if (field.IsEnum || field.IsPrimitive)
			{
				string valueSimple = reader.GetAttribute("Value");
				
				try
				{
					return ConvertTo(field, valueSimple);
				}
				catch
				{
					Debug.LogWarning("[DB]Cannot convert " + valueSimple + " to " +
								field + " (" + curentlyProcessedXMLname + " ln:" + ((IXmlLineInfo)reader).LineNumber + ")");
					// Falls back to the type's default value, e.g. 0 for int.
					return Activator.CreateInstance(field);
				}
			}
			// we have class here! Probably but its not array...
			var valueProvider = reader.GetAttribute("Value");

			if (valueProvider == null)
			{
				// Aha so we need to create new instance and set it...
				return CreateInstance(reader, parentFields, field);
			}
			else
			{
				// Value="" is treated as no reference at all.
				if (valueProvider == string.Empty)
				{
					Debug.LogWarning("[DB]Empty Value field in (" + curentlyProcessedXMLname + " ln:" + ((IXmlLineInfo)reader).LineNumber + ")");
					return null;
				}
				// Else we new that its this type or not at all...
				return FindInstance(field, valueProvider);
			}
		}

		/// <summary>
		/// Looks up a registered object by its full instance name. Example: type DBDef.XmlColor
		/// with abbreviation "CLR" gives key "CLR", so the reference must be the whole element name
		/// such as "CLR-RED". Returns null with a warning when not found.
		/// </summary>
		static object FindInstance(Type type, string reference)
		{
			string typeName = type.ToString();
			// We got the database, need to have something which will convert from abbreviations into full names!
			// ABBR in type reader can be read directly itll return abbreviation
			// all old types and new ones (in name attribute) must be read from the DB and added to this dictionary
			string shortName =  SmallNameToAbbrevationFull(typeName);

			if (Globals.dataBase.ContainsKey(shortName) && Globals.dataBase[shortName].ContainsKey(reference))
			{
				return Globals.dataBase[shortName][reference];
			}
			Debug.LogWarning("[DB]Type " + typeName + " and db name: " + shortName + 
				", with instance named: " + reference + " cannot be found" );
			return null;
		}

		static object CreateInstance(XmlTextReader reader, Dictionary<string, FieldInfo> parentFields, Type type)
		{
			// Instances created here are not passed to RegisterObjectForFieldCheck.
			object instance = Activator.CreateInstance(type);
			Dictionary<string, FieldInfo> instanceFields = GetFieldInfoDictionary(type);

			// DescriptionInfo objects are also registered under generated names with the count
			// before insertion as suffix: the first is "DESCRIPTION_INFO-0", the next
			// "DESCRIPTION_INFO-1".
			if (instance is DescriptionInfo)
			{
				if (!Globals.dataBase.ContainsKey("DescriptionInfo"))
	            {
					Globals.dataBase["DescriptionInfo"] = new Dictionary<string, object>();
	            }
				string descName = "DESCRIPTION_INFO-" + Globals.dataBase["DescriptionInfo"].Count;
				Globals.dataBase["DescriptionInfo"][descName] = instance;
				Globals.pureDB[descName] = instance;
			}

			// Leaves the reader on the last attribute, which LoadInstanceRow moves back from.
			while (reader.MoveToNextAttribute())
			{
				if (!instanceFields.ContainsKey(reader.Name))
				{
					Debug.LogWarning("[DB]Variable " + reader.Name + " (" + curentlyProcessedXMLname + " ln:" + ((IXmlLineInfo)reader).LineNumber + ") does not exists in type " + type);
				}
				else
				{
					FieldInfo vardata = instanceFields[reader.Name];
					if (vardata != null)
					{
						// Its simple then!
						Type varType = vardata.FieldType;
						// Simple-typed attributes are converted; for any other field type the
						// attribute value is an instance name looked up with FindInstance.
						if (
							varType.IsEnum || 
							varType.IsPrimitive || 
							typeof(string) == varType
							)
						{
							// null means an unsupported type or a failed conversion; the field
							// keeps its default and is not unregistered.
							object toSet = ConvertTo(vardata.FieldType, reader.Value);
							if (toSet != null)
							{
								vardata.SetValue(instance, toSet);
								UnregisterFieldFromCheck(instance, vardata);
							}
							else
							{
								Debug.LogWarning("[DB]Variable (" + varType + ") " + reader.Name + "(" + curentlyProcessedXMLname + " ln:" + ((IXmlLineInfo)reader).LineNumber +
									") couldn't be set to: " + reader.Value + " Conversion of simple type failed!");
							}
						}
						else
						{
							//So its advancet object and we expect it to be created from the contents of arguments and passed within single attribute...
							// Lets invoke the FindInstance (create instance will be called by conversion previously)
							object value = FindInstance(varType, reader.Value);
							if (value == null)
							{
								Debug.LogWarning("[DB]Variable (" + varType + ") " + reader.Name + "(" + curentlyProcessedXMLname + " ln:" + ((IXmlLineInfo)reader).LineNumber +
									") couldn't be set to: " + reader.Value + " because its provided as attribute, and its advanced object, and couldn't be found already created");
							}
							else
							{
								vardata.SetValue(instance, value);
								UnregisterFieldFromCheck(instance, vardata);
							}
						}
					}
				}
			}

			return instance;
		}

		/// <summary>
		/// Header-stage attributes; every target type goes through ConvertTo, so only string, int,
		/// float, bool and enum fields can be set here. Unknown attribute names are logged and
		/// skipped.
		/// </summary>
		private static void LoadCurentInstance(Type type, object instance, XmlTextReader reader, Dictionary<string, FieldInfo> instanceFields)
		{
			while (reader.MoveToNextAttribute())
			{
				if (instanceFields.ContainsKey(reader.Name))
				{
					FieldInfo vardata = instanceFields[reader.Name];
					Type t = vardata.FieldType;
					object value = ConvertTo(t, reader.Value);
					if (value == null)
					{
						Debug.Log("Error while converting " + reader.Name + "(" + curentlyProcessedXMLname + " ln:" + ((IXmlLineInfo)reader).LineNumber + ") :" + reader.Value + " to " + t);
					}
					else
					{
						vardata.SetValue(instance, value);
						UnregisterFieldFromCheck(instance, vardata);
					}
				}
				else
				{
					Debug.Log("Missing: " + reader.Name + "(" + curentlyProcessedXMLname + " ln:" + ((IXmlLineInfo)reader).LineNumber + ") :" + reader.Value);
				}
			}
		}



		/// <summary>
		/// Converts attribute text for string, int, float, bool and enum types; any other type, or
		/// any conversion that throws, yields null.
		/// </summary>
		static object ConvertTo(System.Type t, string content)
		{
			try
			{
				if (typeof(string) == t)
				{
					return content;
				}
				else if (typeof(int) == t)
				{
					// Convert.ToInt32 of a null string gives 0, so an absent attribute reads as 0.
					return System.Convert.ToInt32(content);
				}
				else if (typeof(float) == t)
				{
					// Parsed with Globals.FPCultureInfo rather than the current culture.
					return System.Convert.ToSingle(content, Globals.FPCultureInfo);
				}
				else if (typeof(bool) == t)
				{
					// Uppercase TRUE and FALSE are matched directly; other text goes to
					// Convert.ToBoolean, which accepts "True" or "false" in any case.
					if (content == "TRUE")
					{
						return true;
					}
					else if (content == "FALSE")
					{
						return false;
					}
					else
						return System.Convert.ToBoolean(content);
				}
				else if(t.IsEnum)
				{
					// Enum.Parse is case-sensitive here, so the text must match the member name
					// exactly.
					return Enum.Parse(t, content);
				}
			}
			catch
			{

			}
			return null;
		}

		/// <summary>
		/// Only checks skills.. Just make sure skills are ok.
		/// </summary>
		private static void ChceckDatabaseTypes()
		{
			// Only logs problems; nothing is changed or removed. Returns at once when
			// GetTypeFromDB yields null.
			var skills = Globals.GetTypeFromDB<Skill>();
			if (skills == null)
				return;
			foreach (Skill skill in skills)
			{
				foreach (Subskill subskill in skill.skillSubskills)
				{
					// Skipped after logging, since the checks below would dereference it.
					if (subskill == null)
					{
						Debug.LogError("[ERROR] skill " + skill.dbName + " is missing one of its subskills! ");
						continue;
					}
					// Missing short-info parts are only warnings; the checks below still run.
					if (subskill.shortInfo == null ||
						String.IsNullOrEmpty(subskill.shortInfo.attackInfo) ||
						subskill.shortInfo.damageIcon == null ||
						subskill.shortInfo.targetIcon == null ||
						subskill.shortInfo.triggerTypeIcon == null
						)
					{
						Debug.LogWarning("[ERROR]" + subskill.dbName + " in skill " + skill.dbName
								+ " is missing short info or its part");
					}
					// Without level entries, the pairwise checks and the trigger checks are
					// skipped for this subskill.
					if (subskill.subskillAttributesOnLevels == null || subskill.subskillAttributesOnLevels.Length == 0)
					{
						Debug.LogError("[ERROR]" + subskill.dbName + " is missing attributes for skill " + skill.dbName);
						continue;
					}
					// Compares each level entry with the one before it: levels must rise strictly
					// (1 then 1 is reported), attribute arrays must be both null or both set, with
					// equal length, and every identifier in the earlier one must appear in the
					// later one.
					for (int i = 1; i < subskill.subskillAttributesOnLevels.Length; i++)
					{

						SkillAttributesOnLevel previous = subskill.subskillAttributesOnLevels[i - 1];
						SkillAttributesOnLevel next = subskill.subskillAttributesOnLevels[i];

						if (previous.level >= next.level)
						{
							Debug.LogError("[ERROR]" + subskill.dbName +
							" contains wrongly ordered attributes by levels for skill " + skill.dbName);
						}
						if (previous.subskillAttributes == null && next.subskillAttributes == null)
						{
							continue;
						}
						if ((previous.subskillAttributes != null && next.subskillAttributes == null) ||
							(previous.subskillAttributes == null && next.subskillAttributes != null))
						{
							if (previous.subskillAttributes != next.subskillAttributes)
							{
								Debug.LogError("[ERROR]" + subskill.dbName +
								" contains attribute sets where one is not populated equally (one is empty) for skill " + skill.dbName);
								continue;
							}
						}
						// Both arrays are non-null here, since the null cases continued above.
						if (previous.subskillAttributes.Length != next.subskillAttributes.Length)
						{
							Debug.LogError("[ERROR]" + subskill.dbName +
								" contains attribute sets where one is not populated equally for skill " + skill.dbName);
						}
						else
						{
							// Example: earlier {A, B} and later {A, C} reports B as not found.
							foreach (SubSkillAttribute attr in previous.subskillAttributes)
							{
								bool found = false;
								foreach (SubSkillAttribute attr2 in next.subskillAttributes)
								{
									if (attr.identifier == attr2.identifier)
									{
										found = true;
										break;
									}
								}
								if (!found)
								{
									Debug.LogError("[ERROR]" + subskill.dbName +
							" contains attribute which is not matching identifier " + attr.identifier + " for skill " + skill.dbName);
								}
							}
						}
					}
					// checking trigger and activation types
					if (subskill.trigger == null)
					{
						Debug.LogError("[ERROR]" + subskill.dbName + " is missing trigger for skill " + skill.dbName);
					}
					else if (subskill.activation == null || String.IsNullOrEmpty(subskill.activation.scriptName))
					{
						Debug.LogError("[ERROR]" + subskill.dbName + " is missing activator for skill " + skill.dbName);
					}
					else
					{
						// Expected script name prefix per trigger group: Passive needs "WAct_",
						// GroupPassive "GAct_", world event triggers "WActA_", group event
						// triggers "GActA_", and any other group "Act_"; "Act_PlaceHolder" is
						// accepted everywhere.
						switch (subskill.trigger.triggerGroup)
						{
							case ETriggerGroupType.Passive:
								// Must for sure start with WAct_ Or be Act_PlaceHolder which is for skills NOT yet wrotten in to the script!
								if (!subskill.activation.scriptName.StartsWith("WAct_"))
								{
									if (subskill.activation.scriptName != "Act_PlaceHolder")
										Debug.LogError("[ERROR]" + subskill.dbName + " is World Passive, it is expected that this skill is 'WAct_' type for skill " + skill.dbName
											+ " it would be good to check method parameters instead of name start");
								}
								break;
							case ETriggerGroupType.GroupPassive:
								if (!subskill.activation.scriptName.StartsWith("GAct_") && subskill.activation.scriptName != "Act_PlaceHolder")
								{
									Debug.LogError("[ERROR]" + subskill.dbName + " is Group Passive, it is expected that this skill is 'GAct_' type for skill " + skill.dbName
											+ " it would be good to check method parameters instead of name start");
								}
								break;
							case ETriggerGroupType.OnMovement:
							case ETriggerGroupType.OnStartTurn:
							case ETriggerGroupType.OnEndTurn:
							case ETriggerGroupType.OnSezonEnd:
							case ETriggerGroupType.OnYearEnd:
								if (!subskill.activation.scriptName.StartsWith("WActA_"))
								{
									if (subskill.activation.scriptName != "Act_PlaceHolder")
										Debug.LogError("[ERROR]" + subskill.dbName
											+ " is World Active (based on events), it is expected that this skill is 'WActA_' type for skill " + skill.dbName
											+ " it would be good to check method parameters instead of name start");
								}
								break;
							case ETriggerGroupType.GroupOnMovement:
							case ETriggerGroupType.GroupOnStartTurn:
							case ETriggerGroupType.GroupOnEndTurn:
							case ETriggerGroupType.GroupOnSezonEnd:
							case ETriggerGroupType.GroupOnYearEnd:
								if (!subskill.activation.scriptName.StartsWith("GActA_"))
								{
									if (subskill.activation.scriptName != "Act_PlaceHolder")
										Debug.LogError("[ERROR]" + subskill.dbName
											+ " is World Active (based on events), it is expected that this skill is 'GActA_' type for skill " + skill.dbName
											+ " it would be good to check method parameters instead of name start");
								}
								break;
							// Every group not listed above lands here, including those tested
							// below.
							default:
								if (subskill.activation.scriptName == "Act_PlaceHolder")
	                            {

								}
	                            else if (!subskill.activation.scriptName.StartsWith("Act_"))
								{
									Debug.LogError("[ERROR]" + subskill.dbName + " challenge type, it is expected that this skill is 'Act_' type for skill " + skill.dbName
										+ " it would be good to check method parameters instead of name start");
								}
								break;
						}
						// Relies on the declaration order of ETriggerGroupType: every group
						// declared at or after OnArmyCreated must also name a trigger script.
						if (subskill.trigger.triggerGroup >= ETriggerGroupType.OnArmyCreated)
						{
							if (subskill.trigger.script == null || String.IsNullOrEmpty(subskill.trigger.script.scriptName))
							{
								Debug.LogError("[ERROR]" + subskill.dbName + " is challenge " + subskill.trigger.triggerGroup + " event trigger which does not have trigger script " + skill.dbName);
							}
						}
					}

				}
			}
		}
	}
}
