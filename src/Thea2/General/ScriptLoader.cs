using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using Thea2.Common;

namespace Thea2.General
{
    /// <summary>
    /// Fills the game-script library (Globals.delegates) that skills, filters, the card AI and
    /// adventure logic call by name. A scene holds one ScriptLoader; startup waits for Get() and
    /// then runs LoadScripts as a coroutine.
    /// A script is a static method carrying GameScript.ScriptAttribute in a class deriving from
    /// GameScript.ScriptBase, registered under its method name. Script methods that share a name
    /// are registered together and the call picks the one whose parameters fit the arguments.
    /// Allowed mods add C# source files (their SCRIPT entries), compiled at run time against the
    /// loaded assemblies; their scripts replace game scripts of the same name and parameter types.
    /// </summary>
    public class ScriptLoader : MonoBehaviour
    {
        private static ScriptLoader instance;

        /// <summary>
        /// The live loader of the scene, null until one has woken up.
        /// </summary>
        public static ScriptLoader Get()
        {
            return instance;
        }

        void Awake()
        {
            instance = this;
        }

        void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        /// <summary>
        /// Registers the game's own scripts, then compiles and registers every script file of the
        /// allowed mods in the mods' load order, one file per frame. A file that fails to compile
        /// is logged as an error and skipped.
        /// </summary>
        public IEnumerator LoadScripts()
        {
            int count = RegisterScripts(typeof(GameScript.ScriptBase).Assembly);
            Debug.Log("Game scripts registered: " + count);
            yield return null;

            List<string> modScripts = null;
            try
            {
                modScripts = ModManager.GetModdedScriptPaths();
            }
            catch (Exception e)
            {
                Debug.LogError("[ERROR]Listing of modded scripts failed " + e);
            }

            if (modScripts == null)
            {
                yield break;
            }

            foreach (string path in modScripts)
            {
                Assembly compiled = CompileScriptFile(path);
                if (compiled != null)
                {
                    int modCount = RegisterScripts(compiled);
                    Debug.Log("Modded script file " + path + " registered " + modCount + " scripts");
                }
                yield return null;
            }
        }

        /// <summary>
        /// Registers every script method found in the assembly and returns how many were found.
        /// </summary>
        public static int RegisterScripts(Assembly assembly)
        {
            if (assembly == null)
            {
                return 0;
            }

            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                Debug.LogWarning("Some types of " + assembly.GetName().Name + " could not be loaded: " + e.Message);
                types = Array.FindAll(e.Types, o => o != null);
            }

            // Grouped by name first, so overloads of one assembly are registered together.
            var byName = new Dictionary<string, List<MethodInfo>>();
            var order = new List<string>();
            foreach (Type t in types)
            {
                if (t == typeof(GameScript.ScriptBase) || !typeof(GameScript.ScriptBase).IsAssignableFrom(t))
                {
                    continue;
                }
                MethodInfo[] methods = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
                foreach (MethodInfo m in methods)
                {
                    if (!m.IsDefined(typeof(GameScript.ScriptAttribute), false))
                    {
                        continue;
                    }
                    if (m.ContainsGenericParameters)
                    {
                        Debug.LogWarning("Generic script method " + t.FullName + "." + m.Name + " cannot be called by name and is skipped");
                        continue;
                    }
                    if (!byName.ContainsKey(m.Name))
                    {
                        byName[m.Name] = new List<MethodInfo>();
                        order.Add(m.Name);
                    }
                    byName[m.Name].Add(m);
                }
            }

            int count = 0;
            foreach (string name in order)
            {
                Register(name, byName[name]);
                count += byName[name].Count;
            }
            return count;
        }

        /// <summary>
        /// Adds the methods under the name. A registered method with the same parameter types is
        /// replaced; methods with other parameter types stay callable beside the new ones.
        /// </summary>
        static void Register(string name, List<MethodInfo> methods)
        {
            var all = new List<MethodInfo>();
            MethodInfo existing = Globals.GetFunction(name);
            if (existing is ScriptOverloads)
            {
                all.AddRange((existing as ScriptOverloads).GetOverloads());
            }
            else if (existing != null)
            {
                all.Add(existing);
            }

            foreach (MethodInfo m in methods)
            {
                int same = all.FindIndex(o => SameParameters(o, m));
                if (same >= 0)
                {
                    if (all[same].DeclaringType.Assembly == m.DeclaringType.Assembly && methods.Contains(all[same]))
                    {
                        Debug.LogWarning("Script " + name + " is defined twice with the same parameters, " + m.DeclaringType.FullName + " replaces " + all[same].DeclaringType.FullName);
                    }
                    all[same] = m;
                }
                else
                {
                    all.Add(m);
                }
            }

            if (all.Count == 1)
            {
                Globals.SetFunction(name, all[0]);
            }
            else
            {
                Globals.SetFunction(name, new ScriptOverloads(name, all));
            }
        }

        static bool SameParameters(MethodInfo a, MethodInfo b)
        {
            ParameterInfo[] pa = a.GetParameters();
            ParameterInfo[] pb = b.GetParameters();
            if (pa.Length != pb.Length)
            {
                return false;
            }
            for (int i = 0; i < pa.Length; i++)
            {
                if (pa[i].ParameterType != pb[i].ParameterType)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Compiles one C# source file with the framework's C# compiler (mcs under Mono) against
        /// every assembly loaded from disk, so the file can use the game, the engine and the
        /// framework. Returns null, after logging every compiler error, when the file is missing
        /// or does not compile.
        /// </summary>
        public static Assembly CompileScriptFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Debug.LogError("[ERROR]Modded script file not found: " + path);
                return null;
            }

            try
            {
                using (CodeDomProvider provider = new Microsoft.CSharp.CSharpCodeProvider())
                {
                    CompilerParameters parameters = new CompilerParameters();
                    parameters.GenerateExecutable = false;
                    parameters.GenerateInMemory = true;
                    parameters.IncludeDebugInformation = false;
                    parameters.TreatWarningsAsErrors = false;
                    foreach (string reference in GetReferencePaths())
                    {
                        parameters.ReferencedAssemblies.Add(reference);
                    }

                    CompilerResults results = provider.CompileAssemblyFromFile(parameters, path);
                    if (results.Errors.HasErrors)
                    {
                        string log = "[ERROR]Modded script file " + path + " failed to compile and is skipped:";
                        foreach (CompilerError error in results.Errors)
                        {
                            if (!error.IsWarning)
                            {
                                log += "\n" + error.ToString();
                            }
                        }
                        Debug.LogError(log);
                        return null;
                    }
                    return results.CompiledAssembly;
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[ERROR]Modded script file " + path + " could not be compiled and is skipped: " + e);
                return null;
            }
        }

        /// <summary>
        /// Paths of the assemblies loaded from disk, one per assembly name. mscorlib is left out
        /// because the compiler adds it by itself.
        /// </summary>
        static List<string> GetReferencePaths()
        {
            var paths = new List<string>();
            var names = new HashSet<string>();
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                string location;
                try
                {
                    if (a.IsDynamic)
                    {
                        continue;
                    }
                    location = a.Location;
                }
                catch (NotSupportedException)
                {
                    continue;
                }
                if (string.IsNullOrEmpty(location) || !File.Exists(location))
                {
                    continue;
                }
                string name = a.GetName().Name;
                if (name == "mscorlib" || !names.Add(name))
                {
                    continue;
                }
                paths.Add(location);
            }
            return paths;
        }
    }

    /// <summary>
    /// Stands in the script library for several script methods sharing one name. A call is passed
    /// to the method whose parameter count matches and whose parameter types accept the arguments,
    /// preferring exact types. Attributes are those of all the methods.
    /// </summary>
    public class ScriptOverloads : MethodInfo
    {
        private readonly string name;
        private readonly List<MethodInfo> overloads;

        public ScriptOverloads(string name, List<MethodInfo> overloads)
        {
            this.name = name;
            this.overloads = new List<MethodInfo>(overloads);
        }

        public List<MethodInfo> GetOverloads()
        {
            return new List<MethodInfo>(overloads);
        }

        /// <summary>
        /// The method a call with these arguments goes to, or null when none fits.
        /// </summary>
        public MethodInfo Select(object[] parameters)
        {
            int count = parameters == null ? 0 : parameters.Length;
            MethodInfo best = null;
            int bestScore = -1;
            foreach (MethodInfo m in overloads)
            {
                ParameterInfo[] pi = m.GetParameters();
                if (pi.Length != count)
                {
                    continue;
                }
                int score = 0;
                bool fits = true;
                for (int i = 0; i < count && fits; i++)
                {
                    Type pt = pi[i].ParameterType;
                    object arg = parameters[i];
                    if (arg == null)
                    {
                        fits = !pt.IsValueType || Nullable.GetUnderlyingType(pt) != null;
                        score += 1;
                    }
                    else if (arg.GetType() == pt)
                    {
                        score += 3;
                    }
                    else if (pt.IsInstanceOfType(arg))
                    {
                        score += 2;
                    }
                    else if (pt.IsPrimitive && arg.GetType().IsPrimitive)
                    {
                        // Left to the invocation, which widens primitives where it can.
                        score += 0;
                    }
                    else
                    {
                        fits = false;
                    }
                }
                if (fits && score > bestScore)
                {
                    best = m;
                    bestScore = score;
                }
            }
            return best;
        }

        public override object Invoke(object obj, BindingFlags invokeAttr, Binder binder, object[] parameters, CultureInfo culture)
        {
            MethodInfo m = Select(parameters);
            if (m == null)
            {
                string args = string.Empty;
                if (parameters != null)
                {
                    foreach (object o in parameters)
                    {
                        args += (args.Length > 0 ? ", " : string.Empty) + (o == null ? "null" : o.GetType().Name);
                    }
                }
                throw new TargetParameterCountException("No script " + name + " takes (" + args + ")");
            }
            return m.Invoke(obj, invokeAttr, binder, parameters, culture);
        }

        public override string Name
        {
            get { return name; }
        }

        public override Type DeclaringType
        {
            get { return overloads[0].DeclaringType; }
        }

        public override Type ReflectedType
        {
            get { return overloads[0].ReflectedType; }
        }

        public override Type ReturnType
        {
            get { return overloads[0].ReturnType; }
        }

        public override ICustomAttributeProvider ReturnTypeCustomAttributes
        {
            get { return overloads[0].ReturnTypeCustomAttributes; }
        }

        public override MethodAttributes Attributes
        {
            get { return MethodAttributes.Public | MethodAttributes.Static; }
        }

        public override RuntimeMethodHandle MethodHandle
        {
            get { return overloads[0].MethodHandle; }
        }

        public override MethodInfo GetBaseDefinition()
        {
            return this;
        }

        public override MethodImplAttributes GetMethodImplementationFlags()
        {
            return overloads[0].GetMethodImplementationFlags();
        }

        /// <summary>
        /// The parameters of the first method; the library only reads them for error messages.
        /// </summary>
        public override ParameterInfo[] GetParameters()
        {
            return overloads[0].GetParameters();
        }

        public override object[] GetCustomAttributes(bool inherit)
        {
            var all = new List<object>();
            foreach (MethodInfo m in overloads)
            {
                all.AddRange(m.GetCustomAttributes(inherit));
            }
            return all.ToArray();
        }

        public override object[] GetCustomAttributes(Type attributeType, bool inherit)
        {
            var all = new List<object>();
            foreach (MethodInfo m in overloads)
            {
                all.AddRange(m.GetCustomAttributes(attributeType, inherit));
            }
            // Typed like the single-method call, so callers can cast the array.
            Array typed = Array.CreateInstance(attributeType, all.Count);
            for (int i = 0; i < all.Count; i++)
            {
                typed.SetValue(all[i], i);
            }
            return (object[])typed;
        }

        public override bool IsDefined(Type attributeType, bool inherit)
        {
            return overloads.Exists(o => o.IsDefined(attributeType, inherit));
        }

        public override string ToString()
        {
            return name + " (" + overloads.Count + " overloads)";
        }
    }
}
