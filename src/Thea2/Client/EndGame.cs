/*
 * Fills the end-of-game score screen from an NOEndGame message, applies the result to the selected
 * player profile and wires up the exit buttons. The message can arrive through Fill before or
 * after the screen starts. Fill stores it and draws at once if PreStart has been reached;
 * otherwise OnStart draws it. UpdateScreen writes each score line, updates and saves the profile,
 * shows which gods were unlocked and adds the button handlers.
 */
namespace Thea2.Client { // SCOPE: Client

using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PrinoVio;
using Thea2.Common;
using Thea2.General;

public class EndGame : ScreenBase 
{
	// UI Components
	public Button btKeepPlaying = null;
	public Button btEndGame = null;
	public Button btCancel = null;
	public Button btClaim = null;

	public Toggle ViewStats = null;

	public TextMeshProUGUI endingStory = null;

	public TextMeshProUGUI mainQuestScore;
	public TextMeshProUGUI mainQuestStatus;

	public TextMeshProUGUI turnsSurvivedScore;
	public TextMeshProUGUI turnsSurvivedStatus;

	public TextMeshProUGUI tilesRevealedScore;
	public TextMeshProUGUI tilesRevealedStatus;

	public TextMeshProUGUI eventsDoneScore;
	public TextMeshProUGUI eventsDoneStatus;

	public TextMeshProUGUI xPCollectedScore;
	public TextMeshProUGUI xPCollectedStatus;

	public TextMeshProUGUI aPCollectedScore;
	public TextMeshProUGUI aPCollectedStatus;

	public TextMeshProUGUI bestItemScore;
	public TextMeshProUGUI bestItemName;

	public TextMeshProUGUI bestCharacterScore;
	public TextMeshProUGUI bestCharacterName;

	public TextMeshProUGUI gameDifficulty;
	public TextMeshProUGUI totalPoints;
	 
	public TextMeshProUGUI godPointsAwarded;
	public TextMeshProUGUI godPointsAdded;

	public RawImage winImage;
	public RawImage loseImage;

	public RawImage bestItemIcon;
	public RawImage bestCharacterIcon;

	public GameObject nyiaUnlocked;
	public GameObject triglavUnlocked;

	// Fields
	private NOEndGame message = null;

	// Methods
	public override void OnStart()
	{
		base.OnStart();

		if (message != null)
		{
			UpdateScreen();
		}
	}

	public void Fill(NOEndGame m)
	{
		message = m;

		if (stateStatus >= StateStatus.PreStart)
		{
			UpdateScreen();
		}
	}

	private void UpdateScreen()
	{
		// Only one button pair stays visible. Cancel and Claim remain when the message reports a
		// local difference, and Keep Playing and End Game remain otherwise.
		if (message.HaveLocalDiff())
		{
			btKeepPlaying.gameObject.SetActive(false);
			btEndGame.gameObject.SetActive(false);
		}
		else
		{
			btCancel.gameObject.SetActive(false);
			btClaim.gameObject.SetActive(false);
		}

		btKeepPlaying.interactable = message.keepPlaying;

		// Standings
		endingStory.text = Localization.Get("UI_GOD_POINTS_UPDATE");

		mainQuestScore.text = message.mainQuestBonus.ToString();
		mainQuestStatus.text = Localization.Get(message.mainQuestBonus > 0 ? "UI_YES" : "UI_NO" );

		turnsSurvivedScore.text = message.GetPointsForTurnsSurvived().ToString();
		turnsSurvivedStatus.text = message.turnsSurvived.ToString();

		tilesRevealedScore.text = message.GetPointsForMapTilesRevealed().ToString();
		tilesRevealedStatus.text = message.mapTilesRevealed.ToString();

		eventsDoneScore.text = message.GetPointsVisitedNodes().ToString();
		// Percentage of event nodes visited: 30 of 120 gives 25, shown as "25%". The "#.##" format
		// rounds to two decimals and drops trailing zeros.
		eventsDoneStatus.text = (100.0f*message.eventNodesVisited/message.maxEventNodes).ToString("#.##") + "%";

		aPCollectedScore.text = message.GetPointsForApCollected().ToString();
		aPCollectedStatus.text = message.apCollected.ToString();

		bestItemScore.text = message.GetPointsForBestItem().ToString();
		bestItemName.text = Localization.Get(message.bestItemName);

		bestCharacterScore.text = message.GetPointsForBestCharacter().ToString();
		bestCharacterName.text = message.bestCharName;

		gameDifficulty.text = message.gameDifficultyBonus.ToString("#.##") + "%";
		totalPoints.text = message.GetTotalPoints().ToString();
		godPointsAwarded.text = message.godPointBonus.ToString();

		// A positive main-quest bonus counts as a win.
		winImage.gameObject.SetActive(message.mainQuestBonus > 0);
		loseImage.gameObject.SetActive(message.mainQuestBonus == 0);

		// An icon is replaced only when a name is given. If a name has no texture, the fallback
		// image is used.
		if (!string.IsNullOrEmpty(message.bestItemImage))
		{
			Texture2D iicon = AssetManager.GetTexture(message.bestItemImage);
			this.bestItemIcon.texture = iicon != null ? iicon : ImageLibrary.GetFallbackTexture();
		}

		if (!string.IsNullOrEmpty(message.bestCharImage))
		{
			Texture2D cicon = AssetManager.GetTexture(TextureAtlasses.CharacterIcon, message.bestCharImage);
			this.bestCharacterIcon.texture = cicon != null ? cicon : ImageLibrary.GetFallbackTexture();
		}

		int prevGodPoints = 0;
        // ApplyResult updates the selected profile, returns the gods this result unlocked and
        // passes out the god points held before. The profile is saved straight after.
        List<DBDef.God> unlocked = PlayerProfile.selectedProfile.ApplyResult(message, out prevGodPoints);
		PlayerProfile.Save();

		nyiaUnlocked.SetActive(unlocked.Contains(DBDef.GOD.NYIA));
		triglavUnlocked.SetActive(unlocked.Contains(DBDef.GOD.TRIGLAV));
		
		// Only the gain is shown, and never below zero: a bonus of 120 over a previous 100 shows
		// 20, and over 150 shows 0.
		godPointsAdded.text = Mathf.Max(0, message.godPointBonus - prevGodPoints).ToString();

		// Listeners are added each time UpdateScreen runs. Keep Playing and Cancel just close the
		// screen.
		btKeepPlaying.onClick.AddListener(
			delegate ()
			{
				UIManager.Close(this);
			}
		);

		btCancel.onClick.AddListener(
			delegate ()
			{
				UIManager.Close(this);
			}
		);

		btEndGame.onClick.AddListener(
			delegate ()
			{
				GameFSM.SendEvent("ExitToMM");
			}
		);

		// Claiming goes through the LoadSave screen if it is open, and the end screen closes
		// either way.
		btClaim.onClick.AddListener(
			delegate ()
			{
				LoadSave ls = UIManager.GetScreenByClass<LoadSave>();
				if(ls != null)
				{
					ls.ClaimSelectedSave();
				}

				UIManager.Close(this);
			}
		);
	}
}
}
