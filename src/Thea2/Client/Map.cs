/*
 * Map screen that only holds UI references: an image, a resource filter, world/island toggles and
 * a close button.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DBDef;
using Thea2.Common;
using PrinoVio;
using Thea2.General;

namespace Thea2.Client
{
	public class Map : ScreenBase
	{
		public RawImage mapImage;
		public DropDownFilters filterResource;
		public Toggle tgWorld;
		public Toggle tgIsland;
		public Button btClose;
	}
}
