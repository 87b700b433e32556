/*
 * Fills reusable card-game UI items with data from the network battle state: queue entries,
 * effects on the stack, cards in hand, cards on the battlefield and the attack options of a card.
 * Each public method takes the item GameObject, a source object and a data object, and casts both
 * with `as`. The caller must pass the types each method expects, or a later member access throws.
 * CardHand and CardBattlefield install CardActiveEffects as the filler of a nested effects grid
 * and both finish the card's health display through HpGraphicUpdate. Children are found by name on
 * every call, and button or toggle listeners are cleared before new ones are added, because the
 * same item can be filled again.
 */
namespace Thea2.Client
{
	using Thea2.Common;
	using PrinoVio;
	using System.Collections.Generic;
	using System.Linq;
	using UnityEngine;
	using UnityEngine.UI;
	using TMPro;
	using Thea2.General;
	using UnityEngine.EventSystems;
	using HighlightingSystem;
	using Globals = Common.Globals;
	using System;
	/// <summary>
	/// All members are static, and each method writes only into the GameObject it is given; nothing
	/// is carried from one call to the next.
	/// </summary>
	public class CGDynamicItem
	{
		private static CustomDynamicItemMethod  m_CardKimonoVisual;
		private static CustomDynamicItemMethod m_SkillKimonoVisual;
		private static Callback m_EverPresentListenerEnter;
		private static Callback m_EverPresentListenerExit;
		
		/// <summary>
		/// Fills one turn-queue entry. The source is read as a NetQueueItem and the data as the
		/// NetBattlefield that resolves its CardID and SkillID.
		/// </summary>
		public static void QueueItem(GameObject item, object source, object data = null, int itemIndex = 0)
		{
			NetQueueItem queueItem = source as NetQueueItem;
			NetBattlefield battlefield = data as NetBattlefield;
			
			item.SetActive(true);

            RawImage characterPortrat = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "CharPortrait");
			NetCard card = battlefield.GetCardByID(queueItem.CardID);
			// Returning here leaves the item active, but its delay, spell icon, team colour and
			// order still show whatever an earlier fill put there.
			if (card == null || card.Graphic == null || String.IsNullOrEmpty(card.Graphic.value))
			{
				Debug.LogError("[ERROR]no character data in queue!");
				return;
			}
			characterPortrat.texture = ImageLibrary.GetTexture(TextureAtlasses.CharacterIcon, card.Graphic.value, true);
			
			TextMeshProUGUI gui_cl_delay = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "Delay");
			gui_cl_delay.text = queueItem.Delay.ToString();

			RawImage spellIcon = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "Attack");
			NetSkill skill = battlefield.GetSkillByID(queueItem.SkillID);
			// When no skill matches SkillID, the Attack icon keeps its previous texture.
			if (skill != null)
			{
				spellIcon.texture = ImageLibrary.GetTexture(TextureAtlasses.Skills, skill.GetSubSkill().descriptionInfo.iconName, true);
			}

			Image team = GameObjectUtils.FindByNameGetComponent<Image>(item, "Team");
			team.color = GameplayManager.GetPlayerColor(card.PlayerOwnerID);

			// The same variable is reused for the Order label, which shows the entry's 1-based
			// rank in the sorted queue.
			gui_cl_delay = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "Order");
			List<NetQueueItem> sortedQueue = battlefield.GetSortedQueueItems();
			// A CastingPosition of -1 or a missing sorted queue leaves the order blank.
			if (queueItem.CastingPosition == -1 || sortedQueue == null)
			{
				gui_cl_delay.text = string.Empty;
			}
			else
			{
				// Matching is by CastingPosition, not by reference. For example, a match at index
				// 2 displays "3"; no match blanks the label.
				int index = sortedQueue.FindIndex(o => o.CastingPosition == queueItem.CastingPosition);
				if(index == -1)
				{
					gui_cl_delay.text = string.Empty;
				}
				else
				{
					gui_cl_delay.text = (index+1).ToString();
				}
			}

			CardTargetAnimator cta = item.GetComponent<CardTargetAnimator>();
			// On the first fake fill the CardTargetAnimator is only added. StartAnim is called on
			// later fake fills, when the component already exists.
			if (queueItem.Fake)
			{
				if (cta == null)
				{
					item.AddComponent<CardTargetAnimator>();
				}
				else
				{
					cta.StartAnim();
				}
			}
			else if(!queueItem.Fake && cta != null)
            {
				cta.StopAnim();
			}
		}

		/// <summary>
		/// Fills one entry of the effect stack. The data is a Multitype whose t0 is the battlefield
		/// and whose t1 allows the pick-targets button to appear at all.
		/// </summary>
		public static void EffectStackItem(GameObject item, object source, object data = null, int itemIndex = 0)
		{
			NetQueueItem queueItem = source as NetQueueItem;
			var pair = data as Multitype<NetBattlefield, bool>;
			NetBattlefield battlefield = pair.t0;
			
			NetSkill skill = battlefield.GetSkillByID(queueItem.SkillID);

			item.SetActive(true);
			var effectName = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "EffectName");
			effectName.text = Localization.Get(skill.GetSubSkill().descriptionInfo.name, true);
			effectName = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "Targets");
			// The Targets label may be absent, and Unity's object-to-bool conversion skips it
			// then; when present it is always cleared.
			if (effectName)
				effectName.text = string.Empty;

			RawImage _icon;
			DBDef.Subskill trgSkill = skill.GetSubSkill();
			// Damage, targeting and trigger tag icons each get their texture and a tooltip from
			// the same subskill. The "3" suffix selects this prefab's copies of the icons.
			_icon = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "DamageTypeIcon3");
			_icon.texture = TagUtils.GetDamageTexture(trgSkill);
			Common.TagUtils.ApplyDamageTagTooltip(trgSkill, _icon.gameObject);
			_icon = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "TargetIcon3");
			_icon.texture = TagUtils.GetTargetingTexture(trgSkill);
			Common.TagUtils.ApplyTargetingTagTooltip(trgSkill, _icon.gameObject);
			_icon = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "TriggerTypeIcon3");
			_icon.texture = TagUtils.GetTriggerTexture(trgSkill);
			Common.TagUtils.ApplyTriggerTagTooltip(trgSkill, _icon.gameObject);
			
			effectName = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "AttackPower3");
			effectName.text = skill.GetAttackTypeInfo(battlefield);
			_icon = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "EffectIcon");
			if (skill != null)
			{
				_icon.texture = ImageLibrary.GetTexture(TextureAtlasses.Skills, skill.GetSubSkill().descriptionInfo.iconName, true);
			}

			// The button is shown only when every condition holds: t1 is true, targets are not yet
			// selected, no valid or non-empty target list exists, the subskill's targets are
			// Chosen, and this item is first in the sorted local stack effects.
			bool showTargetButton = false;
			Button targets = GameObjectUtils.FindByNameGetComponent<Button>(item, "ButtonPickTargets");
			if (targets != null)
			{
				if (pair.t1 && !queueItem.TargetsSelected)
				{
					if (!NetTypeAtomic.IsValid(queueItem.Targets) || queueItem.Targets.value.Count == 0)
					{
						if (skill.GetSubSkill().targets.targetCountRange.targetIndication == DBDef.ETargetIndicationType.Chosen) //onlyTargetsWillNeedNewPlayers
						{
							List<NetQueueItem> sorted = battlefield.GetSortedLocalStackEffects();
							//Top card needs effect
							if (sorted != null && sorted.Count > 0 && sorted[0] == queueItem)
							{
								showTargetButton = true;

								// Listeners are cleared before adding so a reused button fires
								// the event once per click for the current item.
								targets.onClick.RemoveAllListeners();
								targets.onClick.AddListener(() =>
								{
									MHEventSystem.TriggerEvent(EventNames.SelectTargetsForSpellOnStack, item, new Multitype<NetBattlefield, NetQueueItem>(battlefield, queueItem));
								});
							}

							// Interactability and the other-player message depend only on who must
							// decide. So the message event fires on each fill of a Chosen,
							// untargeted item, even when the button stays hidden because the item
							// is not on top.
							if (queueItem.PlayerIDWhoNeedToDecideForThisItem(battlefield) == RootNetworkManager.GetMyPlayerID())
							{
								targets.interactable = true;
							}
							else
							{
								targets.interactable = false;
								MHEventSystem.TriggerEvent(EventNames.AnotherPlayerSelectingTargetsMessage, item, new Multitype<NetBattlefield, NetQueueItem>(battlefield, queueItem));
							}
						}
					}
				}

				// When the ButtonPickTargets child is missing, this whole block, including the
				// other-player message, is skipped.
				targets.gameObject.SetActive(showTargetButton);
			}

			
			GameObject child = GameObjectUtils.FindByName(item, "ChainedTop");
			// ChainedTop marks effects with a positive ParentEffect.
			if (queueItem.ParentEffect > 0)
			{
				child.SetActive(true);
			}
			else
			{
				child.SetActive(false);
			}
		}

		/// <summary>
		/// Fills a card in the local hand. The data Multitype's t1 decides whether casting costs
		/// and the favourite-skill panel appear, and the owner's remaining AP drives the cost
		/// colours.
		/// </summary>
		public static  void CardHand(GameObject item, object source, object data = null)
		{
			NetCard card = source as NetCard;
			var pair = data as Multitype<NetBattlefield, bool>;
			NetBattlefield battlefield = pair.t0;
			bool showCastCosts = pair.t1;
			NetCardPlayerData _owner = battlefield.GetPlayerByPlayerID(card.PlayerOwnerID); 

			GameObject charGo = GameObjectUtils.FindByName(item, "Character");
			charGo.SetActive(true);
            RawImage charImg = GameObjectUtils.FindByNameGetComponent<RawImage>(charGo, "CharacterImage");
			Texture2D tex;
			// Character cards draw their art from the Character atlas; other cards use their
			// graphic name in the Skills atlas.
			if (card.CharacterType)
			{
				tex = ImageLibrary.GetTexture(TextureAtlasses.Character, card.Graphic.value, true);
			}
			else
			{
				tex = ImageLibrary.GetTexture(TextureAtlasses.Skills, card.Graphic.value, true);
			}
			charImg.texture = tex;

			// For example, ApLeft 2 against a cost of 3 gives false, so the NOT_ENOUGH_AP colour
			// is used for the icon and the number.
			bool haveEnoughAp = _owner.ApLeft >= card.GetCastingCost();

			Color gupee = haveEnoughAp ? Globals.GetFactoryResult<Color>(DBDef.XML_COLOR.ENOUGH_AP): Globals.GetFactoryResult<Color>(DBDef.XML_COLOR.NOT_ENOUGH_AP);

			Image castingCostIcon = GameObjectUtils.FindByNameGetComponent<Image>(charGo, "CastingCostIcon");
			castingCostIcon.color = gupee;

			TextMeshProUGUI castingCost = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(charGo, "CastingCost");
			castingCost.color = gupee;
			castingCost.text = card.GetCastingCost().ToString();

			

			Image cardBg = GameObjectUtils.FindByNameGetComponent<Image>(charGo, "CardBg");
			// When AP is short, the card background is shifted 20% of the way from white toward
			// the not-enough colour, which tints the whole card lightly.
			cardBg.color = haveEnoughAp ? Color.white : Color.Lerp(Color.white, gupee, 0.2f);

			// Colours are computed even when costs are hidden, so showing them later only needs
			// this flag.
			castingCostIcon.gameObject.SetActive(showCastCosts);
			castingCost.gameObject.SetActive(showCastCosts);

			HpGraphicUpdate(card, item, battlefield);

			GridItemManager effectGrid = GameObjectUtils.FindByNameGetComponent<GridItemManager>(charGo, "Effects");
			Button effectGridMore = GameObjectUtils.FindByNameGetComponent<Button>(charGo, "ButtonMoreEffects");

			// CardActiveEffects is installed as the filler before UpdateGrid. It reads each entry
			// as a NetSkill and its data as a NetBattlefield, matching the battlefield passed
			// here.
			effectGrid.CustomDynamicItem(CardActiveEffects, null);
			if (card.ActiveEffects != null && card.ActiveEffects.value != null)
			{
				effectGrid.UpdateGrid(card.ActiveEffects.value, battlefield);
				// The More button appears only on overflow. For example, a page size of 4 with 6
				// effects shows it; 4 effects hides it.
				effectGridMore.gameObject.SetActive(effectGrid.GetPageSize() < card.ActiveEffects.value.Count);
			}
			else
			{
				// An empty list is still pushed so the grid clears entries left by an earlier
				// card.
				effectGrid.UpdateGrid(new List<NetType>(), battlefield);
				effectGridMore.gameObject.SetActive(false);
			}

			TextMeshProUGUI utilTextComp;
			utilTextComp = GameObjectUtils.FindByNameGetComponentInChildren<TextMeshProUGUI>(charGo, "DecoBottom");
			utilTextComp.text = card.Name.value;

			GameObject skillsHolder = GameObjectUtils.FindByName(charGo, "Skills");

			//NOT CHARACTER
			if (card.CharacterType == false)
			{
				skillsHolder.SetActive(false);
			}
			else
			{
				GameObject skillBgInvalidGO = GameObjectUtils.FindByName(skillsHolder, "SkillBgInvalidTargets");
				// The invalid-target marker is reset to hidden on every fill and is turned on
				// again only when the favourite skill has no casting options.
				skillBgInvalidGO.SetActive(false);
				if (showCastCosts == true && card.CastingSkills != null && card.CastingSkills.value != null && card.CastingSkills.value.Count > 0)
				{
					skillsHolder.SetActive(true);
					// With FavSkillID 0 the skills panel stays visible, but its icons, texts and
					// button listener are not refreshed.
					if (NetTypeAtomic.IsValid(card.CastingSkills) && card.FavSkillID != 0)
					{
						Button buttonCastingFav = GameObjectUtils.FindByNameGetComponent<Button>(skillsHolder, "ButtonCastFav");
						// Listeners are removed before the search. If no casting skill matches
						// FavSkillID, the button ends with no listener.
						buttonCastingFav.onClick.RemoveAllListeners();
						foreach (NetType netSkill in card.CastingSkills.value)
						{
							NetSkill skill = netSkill as NetSkill;
							if (skill.SkillInBattleID == card.FavSkillID)
							{
								// The closure captures this loop's skill and card, so a click
								// casts exactly the favourite shown.
								buttonCastingFav.onClick.AddListener(() => {
									MHEventSystem.TriggerEvent(EventNames.CardGameCastFromFavorite, skill, card); });
								// spell icon
								charImg = GameObjectUtils.FindByNameGetComponent<RawImage>(skillsHolder, "SpellIcon");
								charImg.texture = skill.GetIcon();

								DBDef.Subskill trgSkill = skill.GetSubSkill();
								//target surface1 
								charImg = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "DamageTypeIcon");
								charImg.texture = TagUtils.GetDamageTexture(trgSkill);
								Common.TagUtils.ApplyDamageTagTooltip(trgSkill, charImg.gameObject);
								
								charImg = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "TargetIcon");
								charImg.texture = TagUtils.GetTargetingTexture(trgSkill);
								Common.TagUtils.ApplyTargetingTagTooltip(trgSkill, charImg.gameObject);
								
								charImg = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "TriggerTypeIcon");
								charImg.texture = TagUtils.GetTriggerTexture(trgSkill);
								Common.TagUtils.ApplyTriggerTagTooltip(trgSkill, charImg.gameObject);
				

								// Calculate AP (Delay) 
								utilTextComp = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(skillsHolder, "AttackPower");
								utilTextComp.text = skill.GetAttackTypeInfo(battlefield);
								// The skill's delay plus the current turn gives the turn on which
								// the cast would resolve, as an absolute turn.
								Common.FInt delay = skill.GetSkillDelay(battlefield) + battlefield.CurentTurn;
								int index = 1;
								if (NetTypeAtomic.IsValid(battlefield.Queue))
								{

									// The predicted order counts queued entries that resolve no
									// later than this cast. For example, a delay of 5 against
									// queue delays 3, 5 and 7 counts 2 and shows 3, so ties place
									// the new cast after existing ones.
									List<NetType> q = battlefield.Queue.value.FindAll(o => (o as NetQueueItem).Delay <= delay);
									index = q.Count + 1;
								}
								utilTextComp = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(skillsHolder, "Order");
								utilTextComp.text = index.ToString();
								utilTextComp = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(skillsHolder, "Delay");
								// Instant spells show a TextMeshPro sprite tag in place of a turn
								// number.
								if (skill.IsInstantSpell())
								{
									utilTextComp.text = "<sprite name=TriggerDoCastInstant>";
								}
								else
								{
									utilTextComp.text = delay.ToString();
								}

								//Mark if there is no target for this spell and its optional
								List<int> castingOptions = skill.FindCastinOptions(battlefield);
								if (castingOptions == null || castingOptions.Count < 1)
								{
									skillBgInvalidGO.SetActive(true);
								}
								// Only the first skill matching FavSkillID is used.
								break;
							}
						}
					}
				}
				else
				{
					skillsHolder.SetActive(false);
				}
			}

			// Hand decorations take the local player's colour, while CardBattlefield colours them
			// by the card's owner.
			Color buff = GameplayManager.GetPlayerColor(RootNetworkManager.GetMyPlayerID());

			Image imageBar = GameObjectUtils.FindByNameGetComponent<Image>(charGo, "DecoTop");
			imageBar.color = buff;

			imageBar = GameObjectUtils.FindByNameGetComponent<Image>(charGo, "DecoBottom");
			imageBar.color = buff;

		}
		/// <summary>
		/// Fills a card on the battlefield. The data Multitype carries the battlefield (t0), the
		/// skill currently being cast or null (t1), and the card's battlefield position (t2), which
		/// is used to look up its queue entry and order.
		/// </summary>
		public static void CardBattlefield(GameObject item, object source, object data = null)
		{
			NetCard card = source as NetCard;
			Multitype<NetBattlefield, NetSkill, int> castingInfo = data as Multitype<NetBattlefield, NetSkill, int>;
			NetBattlefield battlefield = castingInfo.t0;

			GameObject goSkillInfo = GameObjectUtils.FindByName(item, "SpellsGrid");
			// SpellsGrid is optional in this prefab and is always hidden when present.
			if(goSkillInfo != null)
				goSkillInfo.SetActive(false);

            RawImage charImg = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "CharacterImage");
			
			if (card.CharacterType)
			{
				Texture2D tex = ImageLibrary.GetTexture(TextureAtlasses.Character, card.Graphic.value, true);
				charImg.texture = tex;
			}
			else
			{
				Texture2D tex = ImageLibrary.GetTexture(TextureAtlasses.Skills, card.Graphic.value, true);
				charImg.texture = tex;
			}
			GridItemManager effectGrid = GameObjectUtils.FindByNameGetComponent<GridItemManager>(item, "Effects");
			Button effectGridMore = GameObjectUtils.FindByNameGetComponent<Button>(item, "ButtonMoreEffects");

			effectGrid.CustomDynamicItem(CardActiveEffects, null);
			if (card.ActiveEffects != null && card.ActiveEffects.value!=null)
			{
				effectGrid.UpdateGrid(card.ActiveEffects.value, battlefield);
				effectGridMore.gameObject.SetActive(effectGrid.GetPageSize() < card.ActiveEffects.value.Count);
			}
			else
			{
				effectGrid.UpdateGrid(new List<NetType>(), battlefield);
				effectGridMore.gameObject.SetActive(false);
			}

			GameObject goChar = GameObjectUtils.FindByName(item, "Bottom");
			// With no current skill the whole Bottom section, with the spell icon, tag icons and
			// attack text, is hidden.
			if (castingInfo.t1 == null)
			{
				goChar.SetActive(false);
			}
			else
			{
				NetSkill _netSkill = castingInfo.t1;
				goChar.SetActive(true);
                RawImage currentSpell = GameObjectUtils.FindByNameGetComponent<RawImage>(goChar, "SpellIcon");
				currentSpell.texture = _netSkill.GetIcon();
				DBDef.Subskill trgSkill = _netSkill.GetSubSkill();
				//target surface1 
				charImg = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "DamageTypeIcon");
				charImg.texture = TagUtils.GetDamageTexture(trgSkill);
				Common.TagUtils.ApplyDamageTagTooltip(trgSkill, charImg.gameObject);
				
				charImg = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "TargetIcon");
				charImg.texture = TagUtils.GetTargetingTexture(trgSkill);
				Common.TagUtils.ApplyTargetingTagTooltip(trgSkill, charImg.gameObject);
				
				charImg = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "TriggerTypeIcon");
				charImg.texture = TagUtils.GetTriggerTexture(trgSkill);
				Common.TagUtils.ApplyTriggerTagTooltip(trgSkill, charImg.gameObject);
				
				TextMeshProUGUI castingSpeed = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(goChar, "AttackPower");
				castingSpeed.text = castingInfo.t1.GetAttackTypeInfo(battlefield);
			}

			HpGraphicUpdate(card, item, battlefield);

            GameObject goBottomSide = GameObjectUtils.FindByName(item, "DecoTop");
			Color castingColor = GameplayManager.GetPlayerColor(card.PlayerOwnerID);
            goBottomSide.GetComponent<Image>().color = castingColor;

            Image sideImg = GameObjectUtils.FindByNameGetComponent<Image>(item, "DecoBottom");
			sideImg.color = castingColor;
			// CBDelay is searched under DecoTop and is optional. When present it shows the delay
			// of the queue entry at this position, or "-" when none exists.
			TextMeshProUGUI _delayText = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(goBottomSide, "CBDelay");
			if(_delayText != null)
			{
				NetQueueItem qit = battlefield.GetNetQItemFromBFPosition(castingInfo.t2);
				if(qit != null)
				{
					_delayText.text = qit.Delay.ToString();
				}
				else
				{
					_delayText.text = "-";
                }
			}
			TextMeshProUGUI  gui_cl_delay = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(goBottomSide, "Order");
			List<NetQueueItem> sortedQueue = battlefield.GetSortedQueueItems();
			// Order uses the same 1-based rank as QueueItem, but matches the queue's
			// CastingPosition against the position passed in t2.
			if (castingInfo.t2 == -1 || sortedQueue == null)
			{
				gui_cl_delay.text = string.Empty;
			}
			else
			{
				int index = sortedQueue.FindIndex(o => o.CastingPosition == castingInfo.t2);
				if (index == -1)
				{
					gui_cl_delay.text = string.Empty;
				}
				else
				{
					gui_cl_delay.text = (index + 1).ToString();
				}
			}

			GameObject iamSummonGO = GameObjectUtils.FindByName(item, "Summon");
			iamSummonGO.SetActive(card.Summon);


			// The card's index in DuplicatesOnBattelfield selects a colour key. For example, index
			// 1 reads "XML_COLOR-DUPLICATE_1". If the list is not valid, the Duplicate marker's
			// visibility is left as it was.
			if (NetTypeAtomic.IsValid(battlefield.DuplicatesOnBattelfield))
			{
				int index = battlefield.DuplicatesOnBattelfield.value.IndexOf(card.CardID);
				if (index > -1)
				{
					Color buff = Globals.GetFactoryResult<Color>("XML_COLOR-DUPLICATE_" + index);
					Image im = GameObjectUtils.FindByNameGetComponent<Image>(item, "Duplicate");

					im.color = buff;
				}
				iamSummonGO = GameObjectUtils.FindByName(item, "Duplicate");
				// The Duplicate marker is shown only when this card is in the duplicates list.
				iamSummonGO.SetActive(index > -1);
				if (index > -1)
				{
					Color buff = Globals.GetFactoryResult<Color>("XML_COLOR-DUPLICATE_" + index);
					Image im = iamSummonGO.GetComponent<Image>();

					im.color = buff;
				}
			}
		}

		/// <summary>
		/// Filler for one active-effect icon in a card's effect grid. The source must be a NetSkill
		/// and the data a NetBattlefield.
		/// </summary>
		private static void CardActiveEffects(GameObject item, object source, object data = null, int index = 0)
		{
			NetSkill ns = source as NetSkill;

			RawImage reffect = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "EffectIcon");
			DBDef.Subskill trgSkill = ns.GetSubSkill();
			reffect.texture = ImageLibrary.GetTexture(TextureAtlasses.Skills, trgSkill.descriptionInfo.iconName, true);


			NetBattlefield battlefield = data as NetBattlefield;
			// The UIRollOverOut is added only once per item. Its handlers are assigned, not added,
			// so each refill replaces them, and the tooltip always shows the skill from the latest
			// fill.
			UIRollOverOut itemCallback = item.GetComponent<UIRollOverOut>();
			if (itemCallback == null)
			{
				itemCallback = item.AddComponent<UIRollOverOut>();
			}
			itemCallback.triggerEvents = false;
			itemCallback.onEnter = (o) => {
				TopLayer.ShowNetSkillInfo(ns, battlefield, item);
			};
			itemCallback.onExit = (o) => {
				TopLayer.CloseTooltip();
			};
		}

		/// <summary>
		/// Sets only the SkillIcon texture from the subskill's icon name; no tooltip or listener is
		/// attached.
		/// </summary>
		private static void CardActiveSkills(GameObject item, object source, object data = null)
		{
			NetSkill ns = source as NetSkill;

			RawImage reffect = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "SkillIcon");
			DBDef.Subskill trgSkill = ns.GetSubSkill();
			reffect.texture = ImageLibrary.GetTexture(TextureAtlasses.Skills, trgSkill.descriptionInfo.iconName, true);
		}

		/// <summary>
		/// Fills one attack option of a card. Only t0, the battlefield, is read from the data
		/// Multitype.
		/// </summary>
		public static void CardAttackOption(GameObject item, object source, object data = null, int itemIndex = 0)
		{
			NetSkill ns = source as NetSkill;
			Multitype<NetBattlefield, GameObject> castingInfo = data as Multitype<NetBattlefield, GameObject>;
			NetBattlefield bf = castingInfo.t0;
			RawImage currentSpell = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "SpellIcon");
			currentSpell.texture = ns.GetIcon();
			// Delay and predicted order are worked out as in CardHand's favourite panel: skill
			// delay plus current turn, then 1 plus the queued entries resolving no later.
			Common.FInt delaySpell = ns.GetSkillDelay(bf) + bf.CurentTurn;
			TextMeshProUGUI castingSpeed = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "Delay");
			if (ns.IsInstantSpell())
			{
				castingSpeed.text = "<sprite name=TriggerDoCastInstant>";
			}
			else
			{
				castingSpeed.text = delaySpell.ToString();
			}
			int index = 1;
			if (NetTypeAtomic.IsValid(bf.Queue))
			{
				
				List<NetType> q = bf.Queue.value.FindAll(o => (o as NetQueueItem).Delay <= delaySpell);
				index = q.Count + 1;
			}
			castingSpeed = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "Order2");
			castingSpeed.text = index.ToString();


			DBDef.Subskill trgSkill = ns.GetSubSkill();
			//target surface
			currentSpell = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "DamageTypeIcon2");
			currentSpell.texture = TagUtils.GetDamageTexture(trgSkill);
			Common.TagUtils.ApplyDamageTagTooltip(trgSkill, currentSpell.gameObject);
			
			currentSpell = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "TargetIcon2");
			currentSpell.texture = TagUtils.GetTargetingTexture(trgSkill);
			Common.TagUtils.ApplyTargetingTagTooltip(trgSkill, currentSpell.gameObject);
			
			currentSpell = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "TriggerTypeIcon2");
			currentSpell.texture = TagUtils.GetTriggerTexture(trgSkill);
			Common.TagUtils.ApplyTriggerTagTooltip(trgSkill, currentSpell.gameObject);


			castingSpeed = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "AttackPower");
			castingSpeed.text = ns.GetAttackTypeInfo(bf);
			GameObject invSpell = GameObjectUtils.FindByName(item, "InvalidSkill");
			// InvalidSkill marks options with no casting options, for example when no legal target
			// exists.
			List<int> castingOptions = ns.FindCastinOptions(bf);
			if (castingOptions == null || castingOptions.Count < 1)
			{
				invSpell.SetActive(true);
			}
			else
			{
				invSpell.SetActive(false);
			}

			Toggle castingFav = GameObjectUtils.FindByNameGetComponent<Toggle>(item, "ToggleFav");
			// Only the local player's own skills can be made favourite; for other owners the
			// toggle is hidden.
			if (ns.GetOwner(bf).PlayerOwnerID != RootNetworkManager.GetMyPlayerID())
			{
				castingFav.gameObject.SetActive(false);
			}
			else
			{
				castingFav.gameObject.SetActive(true);
				// Listeners are cleared before isOn is set, because Unity's Toggle raises
				// onValueChanged when isOn changes. Setting it first would run the previous fill's
				// handler and resend the favourite.
				castingFav.onValueChanged.RemoveAllListeners();
				bool soes = ns.SkillInBattleID == ns.GetOwner(bf).FavSkillID;
				castingFav.isOn = soes;
				castingFav.onValueChanged.AddListener((bool v) =>
				{
					// Only switching on acts. It stores the favourite locally, sends it to the
					// server and raises the local change event; switching off sends nothing.
					if (v)
					{
						ns.GetOwner(bf).FavSkillID = ns.SkillInBattleID;
						PhotonManager.SendToServer(new TSEData(TSEvent.Events.CardGameUpdateFavSkill, ns));
						MHEventSystem.TriggerEvent(EventNames.CardGameChangeFavorite, ns);
					}
				});
			}


			// Hover shows the skill tooltip for this option, and the handlers are replaced on each
			// fill as in CardActiveEffects.
			UIRollOverOut itemCallback = item.GetComponent<UIRollOverOut>();
			if (itemCallback == null)
			{
				itemCallback = item.AddComponent<UIRollOverOut>();
			}
			itemCallback.triggerEvents = false;
			itemCallback.onEnter = (o) => {
				TopLayer.ShowNetSkillInfo(ns, bf, item);
			};
			itemCallback.onExit = (o) => {
				TopLayer.CloseTooltip();
			};

		}

		/// <summary>
		/// Shows shield and the health bar for the battlefield's challenge type. Exactly one of the
		/// physical, mental or spiritual icons is activated for a character card, and all three are
		/// hidden for other cards.
		/// </summary>
		private static void HpGraphicUpdate(NetCard c, GameObject item, NetBattlefield bf)
		{
			Common.FInt shield = c.GetCA_SHIELD();
			Common.FInt hp = c.GetCA_HEALTH();
			Common.FInt hpMax = c.GetCA_MAX_HEALTH();

			TextMeshProUGUI resourceText = null;

			GameObject shieldGO = GameObjectUtils.FindByName(item, "ShieldingIcon");
			resourceText = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(shieldGO, "Shielding");

			GameObject hp0 = GameObjectUtils.FindByName(item, "PhysicalHpIcon");
			GameObject hp1 = GameObjectUtils.FindByName(item, "MentalHpIcon");
			GameObject hp2 = GameObjectUtils.FindByName(item, "SpiritualHpIcon");
			TextMeshProUGUI hpText = null;
			Image hpImage = null;

			// The shield icon appears only for characters with a positive shield, but its text is
			// still written below.
			shieldGO.SetActive(c.CharacterType && shield > 0);

			if (!c.CharacterType)
			{
				hp0.SetActive(false);
				hp1.SetActive(false);
				hp2.SetActive(false);
			}
			else if (bf.ChallengeType ==  DBDef.EChallengeType.TypePhysical)
			{
				hp0.SetActive(true);
				hp1.SetActive(false);
				hp2.SetActive(false);

				hpText = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(hp0, "PhysicalHpCurrent");
				hpImage = GameObjectUtils.FindByNameGetComponent<Image>(hp0, "PhysicalHpProgress");
			}
			else if (bf.ChallengeType == DBDef.EChallengeType.TypeMental)
			{
				hp0.SetActive(false);
				hp1.SetActive(true);
				hp2.SetActive(false);

				hpText = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(hp1, "MentalHpCurrent");
				hpImage = GameObjectUtils.FindByNameGetComponent<Image>(hp1, "MentalHpProgress");
			}
			else if (bf.ChallengeType == DBDef.EChallengeType.TypeSpirit)
			{
				hp0.SetActive(false);
				hp1.SetActive(false);
				hp2.SetActive(true);

				hpText = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(hp2, "SpiritualHpCurrent");
				hpImage = GameObjectUtils.FindByNameGetComponent<Image>(hp2, "SpiritualHpProgress");
			}

			if (resourceText)
			{
				resourceText.text = shield.ToString(false);
			}
			
			if (hpText)
			{
				hpText.text = hp.ToString(false);
			}

			if (hpImage)
			{
				// The fill is the current-to-maximum ratio. For example, 15 health of 20 gives
				// 0.75.
				hpImage.fillAmount = hp.ToFloat() / hpMax.ToFloat();
			}
		}
	}
}
