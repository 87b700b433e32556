/*
 * A join screen that reuses all ConnectionScreen behaviour unchanged.
 */
using Thea2.Common;
using UnityEngine;

namespace Thea2.Client
{
    public class Join : ConnectionScreen
    {
        public Join()
        {
        }
    }
}
