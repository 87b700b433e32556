/*
 * Factory that builds a CountedResource from a resource and an integer count.
 */
using DBDef;
using PrinoVio;

namespace Thea2.Common
{
    public class DBUtils
    {
        public static CountedResource FactoryCountedResource(Resource r, int count)
        {
            return new CountedResource { resourceCount = count, resourceName = r };
        }
    }
}
