/*
 * Loads story event modules from XML and lets mod files replace base modules that share a name. It
 * then sorts every enabled event into lists by event type and counts their nodes. InitializeEvents
 * hands ModulesReady and ModulesLoadedInfo to XMLLoader.Load as callbacks. The results are kept in
 * static fields: modules, listOfEvents, totalNodes and moduleHash. GetEvent reads modules
 * afterwards and returns null until it has been set.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using UnityEngine;
using Thea2.General;
using PrinoVio;
using Multitype = PrinoVio.Multitype<string, int, int>;

namespace Thea2.Common
{
    public class AdventureLibrary
    {
        public enum EventType
        {
            Interrupt,
            GenericPerPlayerEvents,
            GenericPerGroupEvents,
            Expedition,
            Village
        }
        /// <summary>
        /// Rebuilt by ModulesReady. An event sits in each list whose type flag it has set, so it
        /// can appear in several.
        /// </summary>
        public static Dictionary<EventType, List<AdvEvent>> listOfEvents = new Dictionary<EventType, List<AdvEvent>>();
        public static AdvModule[] modules;
        public static List<Multitype> moduleHash;
        /// <summary>
        /// Sum of node counts over enabled events with non-null nodes in enabled modules.
        /// </summary>
        public static int totalNodes = 0; //for estimating prefetch size
        private static string rootXMLName = "eventModules.xml";

        public static MHThreadingSideLineSystem InitializeEvents()
        {
            return XMLLoader.Load<AdvModule>(rootXMLName, ModulesReady, ModulesLoadedInfo);
        }

        public static void ModulesReady(object data)
        {
            // Data that is null or not an AdvModule array becomes an empty array, so the loops
            // below simply do nothing.
            modules = (data as AdvModule[]);
            if (modules == null)
            {
                Debug.Log("No modules to load");
                modules = new AdvModule[0];
            }

            var modding = ModManager.GetModulesNamesToPaths();

            if (modding != null && modding.Count > 0)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(AdvModule));
                AdvModule moddedModule;

                List<AdvModule> moddedModules = new List<AdvModule>();

                // Mod files that are missing are skipped with a warning, and any read or parse
                // exception is caught per file, so one bad mod does not stop the rest. Content
                // that is not an AdvModule is dropped.
                foreach (var module in modding)
                {
                    try
                    {
                        if (!File.Exists(module.Value))
                        {
                            Debug.LogWarning("Mod file does not exists at: " + module.Value);
                            continue;
                        }

                        var xml = File.ReadAllText(module.Value);
                        using (TextReader reader = new StringReader(xml))
                        {
                            var obj = serializer.Deserialize(reader);
                            moddedModule = obj as AdvModule;
                            if (moddedModule != null)
                            {
                                moddedModules.Add(moddedModule);
                            }
                        }
                       
                        
                    }
                    catch (Exception e)
                    {
                        Debug.Log("Loading modded story module failed \n" + e);
                    }
                }

                //for each module that is not already in modded, copy to 
                foreach (var old in modules)
                {
                    //and it is not a module we just found...
                    if (moddedModules.Find(o => o.name == old.name) == null)
                    {
                        moddedModules.Add(old);
                    }
                }

                //in the end we prefer modded list over the original one
                modules = moddedModules.ToArray();
            }

            listOfEvents.Clear();

            // Every EventType gets an empty list, so each key exists even when no event uses it.
            foreach(EventType et in Enum.GetValues(typeof(EventType)))
            {
                listOfEvents[et] = new List<AdvEvent>();
            }

            totalNodes = 0; //for estimating prefetch size

            foreach (AdvModule mod in modules)
            {
                // Disabled modules and those without events are skipped, so their events get no
                // back reference.
                if (!mod.allowToUse)
                    continue;

                if (mod.events == null)
                    continue;

                foreach (AdvEvent ev in mod.events)
                {
                    // The back reference is set before the allowToUse check, so disabled events in
                    // enabled modules still point at their module.
                    ev.module = mod; //lets set back reference.

                    if (!ev.allowToUse) //modding is super exciting. every event can have switch
                    {
                        continue;
                    }

                    // An event with null nodes is logged but still sorted into its lists; only the
                    // node count skips it.
                    if(ev.nodes == null)
                    {
                        Debug.LogError("Adventure " + ev.uniqueID  + " in module " + mod.name + " have no valid nodes!");
                    }

                    if (ev.typeExpedition)
                    {
                        listOfEvents[EventType.Expedition].Add(ev);
                    }

                    if (ev.typeGeneric)
                    {
                        listOfEvents[EventType.GenericPerPlayerEvents].Add(ev);
                    }

                    if (ev.typePerGroupGeneric)
                    {
                        listOfEvents[EventType.GenericPerGroupEvents].Add(ev);
                    }

                    if (ev.typeInterrupt)
                    {
                        listOfEvents[EventType.Interrupt].Add(ev);
                    }

                    if (ev.typeVillage)
                    {
                        listOfEvents[EventType.Village].Add(ev);
                    }

                    if (ev.nodes != null)
                        totalNodes += ev.nodes.Length;
                }
            }
        }

        public static void ModulesLoadedInfo(object data)
        {
            moduleHash = data as List<Multitype>;
        }

        public static AdvEvent GetEvent(string module, int evID)
        {
            if (modules == null)
                return null;

            // Modules match on exact name, skipping null entries. The first event with a matching
            // uniqueID is returned, and null comes back when the module, its events or the ID are
            // missing.
            AdvModule am = Array.Find(modules, o => (o != null && o.name == module));

            if (am == null || am.events == null)
                return null;

            AdvEvent ev = Array.Find(am.events, o => o.uniqueID == evID);

            return ev;
        }
    }
}
