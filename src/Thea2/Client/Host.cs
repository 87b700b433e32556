/*
 * Connection screen that sets host to true when it starts.
 */
using UnityEngine;
using DBDef;
using PrinoVio;
using UnityEngine.UI;

namespace Thea2.Client
{
    public class Host : ConnectionScreen
    {
        override public void OnStart()
        {
            base.OnStart();
            host = true;

        }
    }
}
