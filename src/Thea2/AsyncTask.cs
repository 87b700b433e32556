/*
 * Starts the delegate on every item at once with BeginInvoke, then waits for each call with
 * EndInvoke in input order, so results match data by index; an exception thrown by a call is
 * rethrown at its EndInvoke, and an empty list yields an empty result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Thea2
{
    public class AsyncTask
    {
        public delegate T AsyncMethod<T>(object param);

        public static List<T> ProcessBatch<T, K>(AsyncMethod<T> method, List<K> data)
        {
            List<IAsyncResult> asyncResults = new List<IAsyncResult>(data.Count);
            foreach (var item in data)
            {
                var result = method.BeginInvoke(item, null, null);
                asyncResults.Add(result);
            }

            List<T> results = new List<T>(data.Count);

            foreach(var res in asyncResults)
            {
                results.Add(method.EndInvoke(res));
            }
            return results;
        }
    }
}
