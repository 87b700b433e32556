/*
 * Holds one script name string per database record, fetched by enum or string through
 * Globals.GetInstanceFromDB.
 */
using Thea2.Common;

namespace DBDef
{
    public class Script : DBClass
    {
        [Prototype("ScriptName", false, true)]
        public string scriptName;


        static public explicit operator Script(System.Enum e)
        {
            return Globals.GetInstanceFromDB<Script>(e);
        }
        static public explicit operator Script(string e)
        {
            return Globals.GetInstanceFromDB<Script>(e);
        }
    }
}
