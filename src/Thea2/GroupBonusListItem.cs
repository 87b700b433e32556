/*
 * Holds a tag icon with its name and value labels for one bonus row.
 */
using Thea2.Common;
using Thea2.General;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Thea2
{
	public class GroupBonusListItem : MonoBehaviour
	{
	    public RawImage tagIcon;
	    public TextMeshProUGUI tagName;
	    public TextMeshProUGUI tagValue;
    }
}
