/*
 * Shows the player's progress toward six domination victory goals, each as a localized
 * "current/target" line with a tick once the target is met. PreStart subscribes to
 * NODominationVictory messages, asks the server for the result and waits for a ping. The handler
 * stores the reply in data, and OnStart reads it once through Get to fill every line.
 */
namespace Thea2.Client { // SCOPE: Client

using System.Collections;

using PrinoVio;

using Thea2.Common;
using Thea2.General;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DominationVictory : ScreenBase
{
	// UI references
	public TextMeshProUGUI status1A = null;
	public TextMeshProUGUI status1B = null;
	public TextMeshProUGUI status2A = null;
	public TextMeshProUGUI status2B = null;
	public TextMeshProUGUI status3A = null;
	public TextMeshProUGUI status3B = null;

	public GameObject tick1A = null;
	public GameObject tick1B = null;
	public GameObject tick2A = null;
	public GameObject tick2B = null;
	public GameObject tick3A = null;
	public GameObject tick3B = null;

	public Button btClose = null;

	// Members
	private NODominationVictory data = null;

	//////////////////////////////////////////////////////////////////////////
	// ScreenBase Methods
	public override IEnumerator PreStart()
	{
		yield return base.PreStart();

		MHEventSystem.RegisterListener<NODominationVictory>(DataRcived,this);

		NOCSGetDominationResult req = new NOCSGetDominationResult();
		PhotonManager.SendToServer(req);

		yield return ClientManager.WaitForPing();
	}

	public override void OnStart()
	{
		base.OnStart();

		// Each goal pairs current progress with its target: 3 of 5 raids shows "3/5" with no tick,
		// while 5 or more of 5 shows the tick.
		Multitype<int, int> items = Get(NODominationVictory.DVictory.FactionRaid);
		status1A.text = $"{Localization.Get("UI_CURRENTLY_CONQUERED")} {items.t0}/{items.t1}";
		tick1A.SetActive(items.t0 >= items.t1);

		items = Get(NODominationVictory.DVictory.FactionFriend);
		status1B.text = $"{Localization.Get("UI_CURRENTLY_LOYAL")} {items.t0}/{items.t1}";
		tick1B.SetActive(items.t0 >= items.t1);

		items = Get(NODominationVictory.DVictory.PopulationSwarm);
		status2A.text = $"{Localization.Get("UI_FOLLOWERS")} {items.t0}/{items.t1}";
		tick2A.SetActive(items.t0 >= items.t1);

		items = Get(NODominationVictory.DVictory.PopulationVariety);
		status2B.text = $"{Localization.Get("UI_DIFFERENT_RACES")} {items.t0}/{items.t1}";
		tick2B.SetActive(items.t0 >= items.t1);

		items = Get(NODominationVictory.DVictory.DevelopmentVillage);
		status3A.text = $"{Localization.Get("UI_OWNED_LV4_BUILDINGS")} {items.t0}/{items.t1}";
		tick3A.SetActive(items.t0 >= items.t1);

		items = Get(NODominationVictory.DVictory.DevelopmentCharacters);
		status3B.text = $"{Localization.Get("UI_CHARACTERS_ON_LVL20")} {items.t0}/{items.t1}";
		tick3B.SetActive(items.t0 >= items.t1);
	}

	//////////////////////////////////////////////////////////////////////////
	// Methods

	private Multitype<int,int> Get(NODominationVictory.DVictory d)
	{
		// With no reply yet, or with either list missing, every goal reads as 0/0.
		if(data == null || data.dVictoryProgress == null || data.dTargetProgress == null)
		{
			return new Multitype<int, int>(0,0);
		}

		// Progress and target come from two separate lists, and each list is searched for the
		// entry whose key matches the goal.
		int p = data.dVictoryProgress.Find(o => o.t0 == d).t1;
		int t = data.dTargetProgress.Find(o => o.t0 == d).t1;

		return new Multitype<int,int>(p,t);
	}

	private void DataRcived(object sender, object e)
	{
		// A sender of any other type leaves data null, which makes Get report zeros.
		data = sender as NODominationVictory;
	}

	protected override bool ButtonClick(Selectable s)
	{
		if (base.ButtonClick(s))
		{
			return true;
		}
		// Clicks the base class did not handle are still reported as handled, and only btClose
		// does anything here.
		if (s == btClose)
		{
			UIManager.Close(this);
		}

		return true;
	}
}
}
