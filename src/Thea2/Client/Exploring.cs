/*
 * Screen class whose start-up waits for the base PreStart and then loads one color from the
 * factory into sampleColor; nothing in this class fills its two grids.
 */
using PrinoVio;
using DBDef;
using System.Collections;
using System.Collections.Generic;
using Thea2.Client;
using Thea2.General;
using Thea2.Common;
using UnityEngine;

namespace Thea2.Client
{
    public class Exploring : ScreenBase
    {
        public GridItemManager workers;
        public GridItemManager tasks;

        public Color sampleColor;

        public override IEnumerator PreStart()
        {
            yield return base.PreStart();

            sampleColor = Globals.GetFactoryResult<Color>(XML_COLOR.EDITOR_CURVE_1);
        }
    }
}
