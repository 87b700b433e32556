// Stands in for UnityEngine.Resources: there are no packed resources here.
using System;

namespace UnityEngine
{
    /// <summary>No asset was packed into "Resources" folders, so Load finds nothing; unloading has nothing to do.</summary>
    public sealed class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            return null;
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            AsyncOperation op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }
}
