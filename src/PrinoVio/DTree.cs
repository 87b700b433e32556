/*
 * Declares an empty class whose only constructor does nothing.
 */
using UnityEngine;

namespace PrinoVio
{
    public class DTree
    {
        public DTree()
        {

        }
    }
}
