/*
 * Holds one global switch, forceDemoPath, which is off by default.
 */
namespace Thea2
{
    public class InternalSettings
    {
        public static bool forceDemoPath = false;
    }


}
