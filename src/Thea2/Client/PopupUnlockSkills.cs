/*
 * Holds the references for a skills unlock popup: name, cost and info texts, a skills grid,
 * objects for item and standalone skills, and cancel and confirm buttons, with no behaviour of its
 * own.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using PrinoVio;
using Thea2.Common;
using DBDef;

namespace Thea2.Client
{

public class PopupUnlockSkills: ScreenBase
{
	public TextMeshProUGUI unlockName;
	public TextMeshProUGUI unlockCost;
	public TextMeshProUGUI unlockInfo;
	public GridItemManager skillsGrid;
	public GameObject itemSkills;
	public GameObject standaloneSkills;
	public Button btCancel;
	public Button btConfirm;

	public PopupUnlockSkills()
	{
	}
}

}
