/*
 * Holds process-wide static state: the loaded database in several lookup shapes, a registry of
 * script methods called by name through reflection, caches of factory results, and a typed
 * key-value store for runtime data. Code outside this class fills the database dictionaries.
 * InitializeAfterData must then run to build the type lookups that GetTypeFromDB and
 * GetTypeInstancesDictionaryFromDB_ByType read, and both return null for any type it did not
 * register. Scripts are registered with SetFunction and run with CallFunction, which logs failures
 * and returns null instead of throwing. Network messages are turned into bytes and back with
 * protobuf.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Thea2.Client;
using Thea2.Server;
using UnityEngine.SceneManagement;

namespace Thea2.Common
{
    /// <summary>
    /// Contains all global variables
    /// </summary>
    public static class Globals
    {
        public enum AILevel
        {
            Fast,     // simple AI
            Normal,   // full AI when needed
            Extended, // full AI all the time
            Full      // include more complicated references
        }
        /// <summary>
        /// Starts at Fast; nothing in this class reads it.
        /// </summary>
        public static AILevel aiLevel = AILevel.Fast;

        #region Globals Variables

        /// <summary> The pure DB dictionary, has all DB instances by name </summary>
        public static Dictionary<string, object> pureDB = new Dictionary<string, object>();

        /// <summary> The DB organized through instances of DBs</summary>
        public static Dictionary<string, Dictionary<string, object>> dataBase = new Dictionary<string, Dictionary<string, object>>();

        /// <summary> The database is organized in Types through enums objects</summary>
        public static Dictionary<Type, Dictionary<Enum, object>> typeDataBase = new Dictionary<Type, Dictionary<Enum, object>>();

        /// <summary> A helper database with names of types to type </summary>
        private static Dictionary<string, Type> nameToType = new Dictionary<string, Type>();

        /// <summary> A helper database type to its instances </summary>
        private static Dictionary<Type, PrinoVio.Multitype<object, Dictionary<string, object>>> typeToDictInstances = new Dictionary<Type, PrinoVio.Multitype<object, Dictionary<string, object>>>();

        /// <summary> A database of delegates to functions</summary>
        public static Dictionary<string, MethodInfo> delegates = new Dictionary<string, MethodInfo>();

        /// <summary> given Prefix gets names of methods starting with prefix</summary>
        private static Dictionary<string, IEnumerable<string>> delegateCollectionsByPrefix = new Dictionary<string, IEnumerable<string>>();

        /// <summary> A database of factory results done for all functions </summary>
        private static Dictionary<Type, Dictionary<string, object>> factoryResults = new Dictionary<Type, Dictionary<string, object>>();

        /// <summary> A database of enum results per enum type </summary>
        private static Dictionary<Type, Dictionary<Enum, object>> typeFactoryResults = new Dictionary<Type, Dictionary<Enum, object>>();

        /// <summary>Data with runtime value</summary>
        private static Dictionary<Type, Dictionary<string, object>> customRuntimeData = new Dictionary<Type, Dictionary<string, object>>();

        public const string GV_SINGLEPLAYER_MODE = "Singleplayer Mode";
        public const string GV_SERVER_NAME = "Server Name";


        /// <summary>
        /// Cache behind FPCultureInfo; stays null until the first read.
        /// </summary>
        private static CultureInfo floatingPointCultureInfo = null;

        /// <summary>
        /// Gets the US all floating point calculations are done on (e uses . not , such as in simple langua(t)es)
        /// </summary>
        public static CultureInfo FPCultureInfo
        {
            get
            {
                // Built once on first access and reused after that, so parsing and formatting with
                // it always treat '.' as the decimal separator.
                if (floatingPointCultureInfo == null)
                {
                    floatingPointCultureInfo = new CultureInfo("en-US");
                }
                return floatingPointCultureInfo;
            }
        }

        /// <summary>
        /// Initializes global information , must be called after all DB is loaded and parsed
        /// </summary>
        public static void InitializeAfterData()
        {
            // Walks every database category, and each non-empty one adds a name-to-type mapping
            // and a type-to-instances entry. Null or empty categories are skipped without any
            // warning.
            foreach (KeyValuePair<string, Dictionary<string, object>> pair in Globals.dataBase)
            {
                if (pair.Value != null && pair.Value.Values.Count > 0)
                {
                    Type t = null;
                    // t0 starts null and serves as the typed list cache that GetTypeFromDB builds
                    // later. t1 is the category's own name-to-instance dictionary, held by
                    // reference rather than copied.
                    PrinoVio.Multitype<object, Dictionary<string, object>> entry = new PrinoVio.Multitype <object, Dictionary<string, object>>(null, pair.Value);

                    if (pair.Value == null || pair.Value.Count == 0)
                    {
                        Debug.LogWarning("Empty list of type: " + pair.Key);
                        continue;
                    }
                    // The category's type comes only from its first value in enumeration order, so
                    // a category that holds mixed types is registered under whichever type comes
                    // first.
                    foreach (object o in pair.Value.Values)
                    {
                        t = o.GetType();

                        nameToType[pair.Key] = t;
                        break;
                    }
                    if (t == null)
                    {
                        Debug.LogWarning("type failed: " + pair.Key);
                        continue;
                    }
                    // If two categories hold instances of the same type, the one enumerated later
                    // overwrites the earlier entry.
                    typeToDictInstances[t] = entry;
                }
            }
        }

       

        #endregion

        #region DB Access Functions

        /// <summary>
        /// Returns null both when the name is missing and when the instance is not a T.
        /// </summary>
        public static T GetInstanceFromDB<T>(string instanceName) where T : class
        {
            return GetInstanceFromDB(instanceName) as T;
        }

        /// <summary>
        /// A null or empty net string returns null before any conversion to string.
        /// </summary>
        public static global::DBDef.DBClass GetInstanceFromDB(NetString instanceName)
        {
            if (NetType.IsNullOrEmpty(instanceName))
            {
                return null;
            }

            return GetInstanceFromDB(instanceName.ToString());
        }
        public static global::DBDef.DBClass GetInstanceFromDB(string instanceName)
        {
            if (string.IsNullOrEmpty(instanceName))
            {
                return null;
            }
            // Named instances in pureDB take priority; only names missing there reach
            // ProceduralDBHub.GetProcedural.
            if (pureDB.ContainsKey(instanceName))
            {
                return pureDB[instanceName] as global::DBDef.DBClass;
            }
            return ProceduralDBHub.GetProcedural(instanceName);
        }

        /// <summary>
        /// Looks up the enum's runtime type first, then the value. Returns null when either is
        /// missing or the instance is not a T.
        /// </summary>
        public static T GetInstanceFromDB<T>(Enum e) where T : DBDef.DBClass
        {
            Type t = e.GetType();
            if (typeDataBase.ContainsKey(t) && typeDataBase[t].ContainsKey(e))
            {
                return typeDataBase[t][e] as T;
            }
            return null;
        }

        /// <summary>
        /// Returns a new copy of the cached list on each call, so callers can change it without
        /// touching the cache. Returns null for types that InitializeAfterData never registered.
        /// </summary>
        public static List<T> GetTypeFromDB<T>() where T : class
        {
            Type t = typeof(T);
            if (typeToDictInstances.ContainsKey(t))
            {
                // The typed list is built only on the first call; once t0 is set, this block is
                // skipped.
                if (typeToDictInstances[t].t0 == null && typeToDictInstances[t].t1.Count > 0)
                {
                    bool isValid = false;
                    var newList = new List<T>(typeToDictInstances[t].t1.Count);
                    foreach (KeyValuePair<string, object> kp in typeToDictInstances[t].t1)
                    {
                        // Only the first entry is type-checked. If it is T or a subclass, t0 is
                        // set to the list being filled, and every value is then added with an 'as'
                        // cast, which gives null for any value that is not a T.
                        if (!isValid)
                        {
                            Type t2 = kp.Value.GetType();
                            if (t2 != t && !t2.IsSubclassOf(t))
                            {
                                break;
                            }
                            else
                            {
                                isValid = true;
                                typeToDictInstances[t].t0 = newList;
                            }
                        }
                        newList.Add(kp.Value as T);
                    }
                }

                return new List<T>(typeToDictInstances[t].t0 as List<T>);
            }
            return null;

        }

        public static Dictionary<string, object> GetTypeInstancesDictionaryFromDB_ByType<T>()
        {
            Type t = typeof(T);
            return GetTypeInstancesDictionaryFromDB_ByType(t);
        }

        public static Dictionary<string, object> GetTypeInstancesDictionaryFromDB_ByType(Type t)
        {
            if (typeToDictInstances.ContainsKey(t))
            {
                // Returns the stored dictionary itself, not a copy, so changes the caller makes
                // show in every later lookup and in any typed list that GetTypeFromDB has not
                // built yet.
                Dictionary<string, object> result = typeToDictInstances[t].t1;

                return result;
            }
            return null;

        }

        /// <summary>
        /// Returns an empty list rather than null for unknown types; the list is a copy of the
        /// keys.
        /// </summary>
        public static List<string> GetNamesOfTypeFromDB<T>()
        {
            Dictionary<string, object> ofType = GetTypeInstancesDictionaryFromDB_ByType<T>();
            if (ofType == null)
            {
                return new List<string>();
            }

            return new List<string>(ofType.Keys);
        }

        /// <summary>
        /// Returns the live key collection, so it reflects later registrations. It must not be
        /// enumerated while InitializeAfterData or CleanUpGlobals changes the dictionary.
        /// </summary>
        public static IEnumerable<Type> GetTypesInDB()
        {
            return typeToDictInstances.Keys;
        }

        /// <summary>
        /// True once any category is in dataBase; Loader polls this to decide when to unload its
        /// scene. It does not show whether InitializeAfterData has run.
        /// </summary>
        public static bool IsDataBaseInitialized()
        {
            return dataBase.Keys.Count > 0;
        }

        #endregion

        #region Misc

        /// <summary>
        /// Empties the database and function registries and the caches, but leaves pureDB,
        /// typeDataBase and typeFactoryResults as they are. Once customRuntimeData is emptied, its
        /// default buckets are rebuilt on the next dynamic data call.
        /// </summary>
        public static void CleanUpGlobals()
        {
            dataBase.Clear();
            nameToType.Clear();
            typeToDictInstances.Clear();
            delegates.Clear();
            delegateCollectionsByPrefix.Clear();
            factoryResults.Clear();

            customRuntimeData.Clear();
        }

        /// <summary>
        /// Writes a network message with protobuf as its NetworkBase contract, so the subtype tag
        /// travels with it and DeserializeBytes gives back the same subtype. Only ProtoMember data
        /// is kept.
        /// </summary>
        public static byte[] SerializeToBytes(NetworkBase data)
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                ProtoBuf.Serializer.Serialize<NetworkBase>(ms, data);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Reads a message written by SerializeToBytes.
        /// </summary>
        public static NetworkBase DeserializeBytes(byte[] bytes)
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(bytes))
            {
                return ProtoBuf.Serializer.Deserialize<NetworkBase>(ms);
            }
        }

        #region Functions

        /// <summary>
        /// Overwrites any method already registered under the same name. The CallFunction overloads
        /// invoke with a null target, so only static methods can run successfully.
        /// </summary>
        public static void SetFunction(string name, MethodInfo reference)
        {
            delegates[name] = reference;
        }

        /// <summary>
        /// Calls Function based on a script
        /// </summary>
        public static object CallFunction(DBDef.Script scr, params object[] parameters)
        {
            // A null script, an empty name or an unregistered name is logged as an error and
            // returns null.
            if (scr == null || string.IsNullOrEmpty(scr.scriptName))
            {
                Debug.LogError("[ERROR]Script provided contained invalid (none) name!");
                return null;
            }
            if (!delegates.ContainsKey(scr.scriptName))
            {
                Debug.LogError("[ERROR]Script provided does not exists " + scr.scriptName);
                return null;
            }
            try
            {
                // Exceptions thrown inside the method come back wrapped by reflection and are
                // caught below. The caller then sees only null, the same result as from a void
                // method or from a method that returns null.
                return delegates[scr.scriptName].Invoke(null, parameters);
            }
            catch (Exception e)
            {
                // Builds a diagnostic that lists each declared parameter next to the argument
                // passed in that position, such as 'Int32 count vs 5'. It also reports a count
                // mismatch when the lengths differ.
                string extra = String.Empty;
                if (delegates[scr.scriptName].GetParameters() != null)
                {
                    for (int i = 0; i < delegates[scr.scriptName].GetParameters().Length; i++)
                    {
                        ParameterInfo p = delegates[scr.scriptName].GetParameters()[i];
                        extra += "\n" + p;
                        if (parameters != null && parameters.Length > i)
                        {
                            extra += " vs " + (parameters[i] == null ? "null" : parameters[i].ToString());
                        }
                    }

                    if (delegates[scr.scriptName].GetParameters().Length != (parameters == null ? 0 : parameters.Length))
                    {
                        Debug.LogError("[ERROR]Method " + scr.scriptName + " expected parameter count: " + delegates[scr.scriptName].GetParameters().Length + ", received: " + (parameters == null ? 0 : parameters.Length) + extra + "\n" + e);
                    }
                    else
                    {
                        Debug.LogError("[ERROR]Method " + scr.scriptName + "\n" + extra + "\n" + e);
                    }
                }
                else if (parameters == null)
                {
                    Debug.LogError("[ERROR]Script method failure for " + scr.scriptName + " expected parameter count: 0, received: 0 \n" + e);
                }
                else
                {
                    Debug.LogError("[ERROR]Script method failure for " + scr.scriptName + " expected parameter count: 0, received: " + parameters.Length + "\n" + e);
                }
            }
            return null;
        }

        /// <summary>
        ///  calls a function in script
        /// </summary>
        public static object CallFunction(string name, params object[] parameters)
        {
            // Behaves like the script overload, except that an unknown name returns null without
            // logging anything.
            if (delegates.ContainsKey(name))
            {
                try
                {
                    MethodInfo m = delegates[name];
                    return m.Invoke(null, parameters);
                }
                catch (Exception e)
                {
                    string extra = String.Empty;
                    if (delegates[name].GetParameters() != null)
                    {
                        for (int i = 0; i < delegates[name].GetParameters().Length; i++)
                        {
                            ParameterInfo p = delegates[name].GetParameters()[i];
                            extra += "\n" + p;
                            if (parameters != null && parameters.Length > i)
                            {
                                extra += " vs " + (parameters[i] == null ? "null" : parameters[i].ToString());
                            }
                        }

                        if (delegates[name].GetParameters().Length != (parameters == null ? 0 : parameters.Length))
                        {
                            Debug.LogError("[ERROR]Method " + name + " expected parameter count: " + delegates[name].GetParameters().Length + ", received: " + (parameters == null ? 0 : parameters.Length) + extra + "\n" + e);
                        }
                        else
                        {
                            Debug.LogError("[ERROR]Method " + name + "\n" + e);
                        }
                    }
                    else if (parameters == null)
                    {
                        Debug.LogError("[ERROR]Script method failure for " + name + " expected parameter count: 0, received: 0 \n" + e);
                    }
                    else
                    {
                        Debug.LogError("[ERROR]Script method failure for " + name + " expected parameter count: 0, received: " + parameters.Length + "\n" + e);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null for a null, empty or unregistered name instead of throwing.
        /// </summary>
        public static MethodInfo GetFunction(string name)
        {
            if (!string.IsNullOrEmpty(name) && delegates.ContainsKey(name))
            {
                return delegates[name];
            }
            return null;
        }

        /// <summary>
        /// Gets all scripts that start with the given prefix
        /// </summary>
        public static IEnumerable<string> GetFunctionsStarting(string start)
        {
            // Results are cached per prefix. The cached value is a deferred LINQ query, so each
            // enumeration scans delegates again and also sees methods registered after the first
            // call.
            if (delegateCollectionsByPrefix.ContainsKey(start))
            {
                return delegateCollectionsByPrefix[start];
            }
            IEnumerable<string> result = delegates.Keys.Where(x => x.StartsWith(start));
            delegateCollectionsByPrefix[start] = result;
            return result;
        }


        /// <summary>
        /// True once any script method has been registered.
        /// </summary>
        public static bool IsFunctionsLibraryInitialized()
        {
            return delegates.Keys.Count > 0;
        }

        #endregion

        #region Conceptual Functions

        /// <summary>
        /// Creates and stores an empty dictionary for T on first request. Callers can fill it
        /// directly, and GetFactoryResult&lt;T&gt; will then find those entries.
        /// </summary>
        public static Dictionary<string, object> GetFactoryResultsDictionary<T>()
        {
            Type t = typeof(T);
            if (!factoryResults.ContainsKey(t))
            {
                factoryResults[t] = new Dictionary<string, object>();
            }
            return factoryResults[t];
        }

        /// <summary>
        /// Same on-demand creation, keyed by enum value, for use by
        /// GetFactoryResult&lt;T&gt;(Enum).
        /// </summary>
        public static Dictionary<Enum, object> GetFactoryEnumResultsDictionary<T>()
        {
            Type t = typeof(T);
            if (!typeFactoryResults.ContainsKey(t))
            {
                typeFactoryResults[t] = new Dictionary<Enum, object>();
            }
            return typeFactoryResults[t];
        }

        public static T GetFactoryResult<T>(string name)
        {
            Type t = typeof(T);
            // A missing entry logs a warning and gives default(T). A present entry is cast
            // directly, so a stored value of another type throws InvalidCastException, unlike the
            // enum overload.
            if (name == null || !factoryResults.ContainsKey(t) || !factoryResults[t].ContainsKey(name))
            {
                Debug.LogWarning("Factory is missing " + t + ": " + name);

                return default(T);
            }
            return (T)factoryResults[t][name];
        }

        public static T GetFactoryResult<T>(Enum e)
        {
            Type t = typeof(T);
            // Checks that the stored value is a T before casting, so a value of the wrong type is
            // treated like a missing entry.
            if (typeFactoryResults.ContainsKey(t) && typeFactoryResults[t].ContainsKey(e) && typeFactoryResults[t][e] is T)
            {
                return (T)typeFactoryResults[t][e];
            }
            Debug.LogWarning("Factory is missing " + t + ": " + e);
            return default(T);
        }



        #endregion

        #region Dynamic Data


        /// <summary>
        /// Creates empty buckets for six types and replaces any buckets that already exist for
        /// them.
        /// </summary>
        public static void InitializeDynamicData()
        {
            customRuntimeData[typeof(int)] = new Dictionary<string, object>();
            customRuntimeData[typeof(string)] = new Dictionary<string, object>();
            customRuntimeData[typeof(bool)] = new Dictionary<string, object>();
            customRuntimeData[typeof(float)] = new Dictionary<string, object>();
            customRuntimeData[typeof(EntityInstance)] = new Dictionary<string, object>();
            customRuntimeData[typeof(Group)] = new Dictionary<string, object>();
        }

        /// <summary>
        /// Values are grouped by the compile-time type T, so one ID can hold separate values under
        /// different types. Null or empty IDs are ignored, and a type not seen before gets its own
        /// bucket on first use.
        /// </summary>
        public static void SetDynamicData<T> (string ID, T data) 
        {
            if (customRuntimeData.Count == 0)
            {
                InitializeDynamicData();
            }

            if (string.IsNullOrEmpty(ID)) { return; }
            Type t = typeof(T);

            if (t == typeof(string)) { t = typeof(string); }


            if (!customRuntimeData.ContainsKey(t)) { customRuntimeData[t] = new Dictionary<string, object>(); }

            customRuntimeData[t][ID] = data;

        }

        /// <summary>
        /// Must be read with the same T that was used to store the value. For example,
        /// SetDynamicData("turn", 5) stores under int, so GetDynamicData&lt;float&gt;("turn") logs
        /// a missing ID and returns 0.
        /// </summary>
        public static T GetDynamicData<T>(string ID)
        {
            if (customRuntimeData.Count == 0)
            {
                InitializeDynamicData();
            }
            if (string.IsNullOrEmpty(ID)) { return default(T); }
            Type t = typeof(T);

            if (t == typeof(string)) { t = typeof(string); }

            if (customRuntimeData.ContainsKey(t)) 
            {
                if (customRuntimeData[t].ContainsKey(ID))
                {
                    return (T)customRuntimeData[t][ID];
                }
                else
                {
                    Debug.LogWarning("[ERROR]Getting unexpected ID of " + ID + " of type " + t);
                    return default(T);
                }

            }
            else
            {
                Debug.LogWarning("[ERROR]Getting unexpected type " + t + " with name " + ID);
                return default(T);
            }

        }

        /// <summary>
        /// Removing an unknown ID or an unknown type does nothing.
        /// </summary>
        public static void RemoveDynamicData<T>(string ID)
        {
            if (customRuntimeData.Count == 0)
            {
                InitializeDynamicData();
            }
            if (string.IsNullOrEmpty(ID)) { return; }
            Type t = typeof(T);

            if (t == typeof(string)) { t = typeof(string); }

            if (customRuntimeData.ContainsKey(t) && customRuntimeData[t].ContainsKey(ID))
            {
                customRuntimeData[t].Remove(ID);
               
            }
        }

        #endregion
        #endregion

    }
}
