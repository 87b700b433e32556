/*
 * Base component that holds a grid item's manager and two untyped data slots. It has no behaviour
 * of its own; subclasses such as GICRollOverOut add pointer handling.
 */
using UnityEngine;
using UnityEngine.Events;
using PrinoVio;
using UnityEngine.EventSystems;
using Thea2.Client;
using UnityEngine.UI;
using Thea2.Common;
using UnityEngine.UI.Extensions;
using UnityEngine.SceneManagement;

namespace Thea2
{
	public class GridItemComponent : MonoBehaviour
	{
		public GridItemManager manager;
		public object instanceData;
		public object additionalData;
	}
}
