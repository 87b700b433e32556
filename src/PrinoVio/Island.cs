/*
 * Groups map cells into one island, keyed by hex coordinate, and reports its size.
 */
using System.Collections.Generic;
using UnityEngine;
using Thea2.Client;
namespace PrinoVio {
    public class Island
    {
        public List<DataCell> hexList;
        public Dictionary<Vector3i, DataCell> hexes = new Dictionary<Vector3i, DataCell>();
        /// <summary>
        /// Counts only the dictionary entries, so cells held only in hexList are not included.
        /// </summary>
        public int GetSize() {
            return hexes.Count;
        }
    }
}
