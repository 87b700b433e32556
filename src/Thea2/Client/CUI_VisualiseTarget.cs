/*
 * Draws skill-targeting markers on the card battlefield UI and runs the player's manual choice of
 * targets for a queued skill cast. Hover previews go through VisualiseExpectedDamages, which
 * restarts a single coroutine that fades groups of target markers in and out.
 * DrawValidSkillRolloverTargets compares the current battlefield with a second one passed in and
 * labels damaged slots with the expected loss. Manual choice starts in OpenTargetSelectionInfo:
 * each slot click toggles a position in the queue item's Targets through SelectSlotForTarget, and
 * UpdateTargetSelection rebuilds the markers and the popup text. The confirm or cancel callback
 * then clears the UI and reports to the server. Preview markers live in skillTargetsGO and
 * chosen-slot markers in skillTargetsManualGOs, and each list is reset to null when cleared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using PrinoVio;
using Thea2.Common;
using Thea2.General;
using TMPro;
using DBDef;
using UnityEngine.Events;

namespace Thea2.Client
{
    /// <summary>
    /// Markers are added as children of each slot's TargetContainer and stack rather than replace
    /// one another; the methods here remove them by destroying the objects held in the two lists.
    /// </summary>
    public class CUI_VisualiseTarget : MonoBehaviour
    {
        public CardGameUI parent;
        /// <summary>
        /// Queue item whose chosen targets ShowSelectedTargets draws; it is set when a selection
        /// opens and reset to null whenever TargetSelectingMessage hides the popup.
        /// </summary>
        public NetQueueItem curentTargetSelectionItem;
        public List<GameObject> skillTargetsManualGOs;
        MicroCardSimulator microCardSimulator;
        /// <summary>
        /// Preview markers, created lazily; HideTargetIndicators and each fade-out pass in VEDDelay
        /// destroy them and reset the list to null.
        /// </summary>
        List<GameObject> skillTargetsGO;
        /// <summary>
        /// Handle of the running VEDDelay coroutine, kept so that a new hover or
        /// HideTargetIndicators can stop the previous one; VEDDelay resets it only when it exits
        /// without cycling.
        /// </summary>
        Coroutine visualiseExpectedDamage;

        private void Start()
        {
            // Created here, so the skill-and-position overload of VisualiseExpectedDamages depends
            // on Start having run.
            microCardSimulator = new MicroCardSimulator();
        }

        public NetBattlefield GetBattlefield()
        {
            return parent.battleField;
        }

        public GameObject[] GetBattleSlots()
        {
            return parent.battlefieldSlots;
        }

        /// <summary>
        /// Event handler; data must be a Multitype holding the battlefield and the queue item.
        /// </summary>
        public void OpenTargetSelectionInfo(object sender, object data)
        {
            Multitype<NetBattlefield, NetQueueItem> d = data as Multitype<NetBattlefield, NetQueueItem>;
            NetBattlefield battleField = d.t0;
            NetQueueItem q = d.t1;
            // Stored before the early return, so ShowSelectedTargets reads this item even when no
            // popup is opened for it.
            curentTargetSelectionItem = q;
            HideManualTargetIndicators();

            //no reason to show manual selection of targets if they are automatically selected or we are not supposed to see them
            if (q.GetNetSkill(battleField).GetSubSkill().targets.targetCountRange.targetIndication != DBDef.ETargetIndicationType.Chosen || (!q.Fake && battleField.GetCardByID(q.CardID).PlayerOwnerID <= 0) || q.TargetsSelected)
                return;

            //start targeted skill cast
            if (q.UniqueInstanceID > 0)
            {
                // Only items with a positive UniqueInstanceID get targets proposed automatically.
                // When their list is missing or no longer meets the skill's requirements, it is
                // filled in by simulation using a new MHRandom(0).
                if (!NetTypeAtomic.IsValid(q.Targets) || !q.TargetRequirementsFulfilled(battleField))
                {
                    battleField.CleanupCacheBuffers();
                    q.InitializeTargetsViaSimulations(battleField, new MHRandom(0), 6, 4, true);
                }
            }

            // Both callbacks capture q itself, so confirming or cancelling acts on this item even
            // if curentTargetSelectionItem changes later.
            UpdateTargetSelection(battleField, q, (o) => TargetSelectionFinished(q), (o) => TargetSelectionCanceled(q));
        }

        //Version needed for CUI.Card.OnPointerEnter
        public void VisualiseExpectedDamages(int position)
        {
            // The slot may hold no queue item; the NetQueueItem overload ignores a null item.
            NetQueueItem expectedDamageQ = GetBattlefield().GetQueueItemFromBattleSlot(position);
            VisualiseExpectedDamages(expectedDamageQ);
        }

        public void VisualiseExpectedDamages(NetSkill skill, int position)
        {
            // Wraps a skill and its casting position into a fake queue item so the same preview
            // path applies.
            NetQueueItem expectedDamageQ = microCardSimulator.WrapSkillToFakeQItem(GetBattlefield(), skill, position);
            VisualiseExpectedDamages(expectedDamageQ);
        }

        public void VisualiseExpectedDamages(NetQueueItem q)
        {
            if (microCardSimulator == null)
                Debug.LogError("[ERROR]Lack of microCardSimulator !");

            if (q != null)
            {
                // Only one preview runs at a time. The previous coroutine is stopped without
                // removing its markers, so the next fade-out pass picks them up.
                if (visualiseExpectedDamage != null)
                    StopCoroutine(visualiseExpectedDamage);

                visualiseExpectedDamage = StartCoroutine(VEDDelay(q));
            }
        }

        IEnumerator VEDDelay(NetQueueItem q)
        {
            // Because of this 0.25 s delay, a quick pointer pass that triggers another call or
            // HideTargetIndicators cancels the preview before anything is drawn.
            yield return new WaitForSeconds(0.25f);
            
            if (q != null)
            {
                NetSkill qs = q.GetNetSkill(GetBattlefield());
                List<int> mainTargets = qs.FindValidTargets(GetBattlefield(), q.CastingPosition);

                Subskill ss = qs.GetSubSkill();

                if (mainTargets != null && mainTargets.Count > 0)
                {
                    if (ss.targets != null && ss.targets.targetCountRange != null)
                    {
                        int minTCount = ss.targets.targetCountRange.minimumCount;
                        int maxTCount = ss.targets.targetCountRange.maximumCount;
                        int totalTargetsCount = mainTargets.Count;

                        // No preview is drawn when there are fewer valid targets than the skill's
                        // minimum.
                        if (minTCount <= totalTargetsCount)
                        {
                            int _primaryFirstIndex = -1;
                            // This loop never ends by itself and the coroutine runs until
                            // StopCoroutine is called, so the final reset of
                            // visualiseExpectedDamage is reached only when one of the checks above
                            // fails.
                            while (true)
                            {
                                //lets say total 6 pre-targets, and 3 targets can be primary
                                if (_primaryFirstIndex < 0 || maxTCount < totalTargetsCount)
                                {
                                    //first hide old secondary indicators
                                    if (skillTargetsGO != null && skillTargetsGO.Count > 0)
                                    {
                                        //Fade out old pre-targets AND ew indicators at the same time
                                        float visible = 0.9f;
                                        // Alpha drops by 0.07 per frame from 0.9 while it stays
                                        // above 0.2, so the fade-out takes about 10 frames.
                                        while (visible > 0.2f)
                                        {
                                            foreach (var go in skillTargetsGO)
                                            {
                                                go.GetOrAddComponent<CanvasGroup>().alpha = visible;
                                            }

                                            yield return null;

                                            visible = visible - 0.07f;
                                        }
                                        //Destroy hidden indicators
                                        skillTargetsGO.ForEach(o => Destroy(o));
                                        skillTargetsGO = null;
                                    }

                                    // The window start moves forward by one on each pass and wraps
                                    // to 0 once fewer than maxTCount entries remain after it. With
                                    // 6 valid targets and maxTCount 3, the starts run 0, 1, 2, 3
                                    // and then back to 0, giving primary groups of entries 0-2,
                                    // 1-3, 2-4 and 3-5. When maxTCount is at least the target
                                    // count, the whole list is shown once and never shifts.
                                    _primaryFirstIndex += 1;
                                    //restart from the beginning when too few targets are left for a full primary group
                                    if (totalTargetsCount - _primaryFirstIndex < maxTCount)
                                        _primaryFirstIndex = 0;
                                    
                                    // Primary targets are a window over the order of mainTargets
                                    // rather than neighbouring slots, and the secondary targets
                                    // are derived from that window.
                                    List<int> primaryTargets = mainTargets.GetRange(_primaryFirstIndex, Mathf.Min(maxTCount, totalTargetsCount - _primaryFirstIndex));
                                    List<int> secondaryTargets = qs.FindSecondaryTargets(GetBattlefield(), q.CastingPosition, primaryTargets);

                                    foreach (int pos in primaryTargets)
                                    {
                                        // Primary markers are icon-only and drawn at the larger
                                        // scale; the secondary markers below use normal scale.
                                        if (GetBattlefield().IsBattleSlot(pos))
                                            ShowTargetIndicator(pos, true, FInt.ZERO, true, true);
                                    }
                                    if (secondaryTargets != null)
                                    {
                                        foreach (int pos in secondaryTargets)
                                        {
                                            if (GetBattlefield().IsBattleSlot(pos))
                                                ShowTargetIndicator(pos, true, FInt.ZERO, false, true);
                                        }
                                    }

                                    //Fade in new indicators
                                    if (skillTargetsGO != null && skillTargetsGO.Count > 0)
                                    {
                                        float visible = 0.2f;
                                        // Alpha rises by 0.035 per frame from 0.2 to 0.9, about 20
                                        // frames, so the fade-in is twice as slow as the fade-out.
                                        while (visible < 0.9f)
                                        {
                                            foreach (var go in skillTargetsGO)
                                            {
                                                go.GetOrAddComponent<CanvasGroup>().alpha = visible;
                                            }

                                            yield return null;

                                            visible = visible + 0.035f;
                                        }
                                    }
                                }
                                // Each pass holds for 0.4 s. When the group cannot shift, the loop
                                // only waits here and the markers stay as the fade-in left them.
                                yield return new WaitForSeconds(0.4f);
                            }
                        }
                    }
                }
            }
            visualiseExpectedDamage = null;
        }

        /// <summary>
        /// Treats bf as the battlefield after the cast and GetBattlefield() as the current one;
        /// valid targets are always looked up on the current one.
        /// </summary>
        public void DrawValidSkillRolloverTargets(NetBattlefield bf, NetQueueItem q)
        {
            // Set only when bf is null, which skips both drawing passes.
            bool recalculatedFooks = false;

            List<int> mainTargets = q.GetNetSkill(GetBattlefield()).FindValidTargets(GetBattlefield(), q.CastingPosition);

            if (bf != null)
            {
                if (!recalculatedFooks)
                {
                    int highlightedTargetsCount = 0;
                    foreach (int pos in mainTargets)
                    {
                        if (GetBattlefield().IsBattleSlot(pos))
                        {
                            if (skillTargetsGO == null)
                                skillTargetsGO = new List<GameObject>();

                            // These markers are undecided, so TargetIndicatorUpdate attaches a
                            // CardTargetAnimator. Its index counts only the slots actually drawn,
                            // while maxCount is the full list size, including positions that are
                            // not battle slots.
                            GameObject go = TargetIndicatorUpdate(GetBattleSlots()[pos], true, FInt.ZERO, true, true);
                            CardTargetAnimator anim = go.GetComponent<CardTargetAnimator>();
                            anim.index = highlightedTargetsCount;
                            anim.maxCount = mainTargets.Count;

                            skillTargetsGO.Add(go);

                            highlightedTargetsCount++;
                        }
                    }
                }
            }
            else
            {
                recalculatedFooks = true;
            }

            if (!recalculatedFooks)
            {
                List<int> secondaryTargets = null;
                if (mainTargets != null && mainTargets.Count > 0)
                {
                    secondaryTargets = q.GetNetSkill(GetBattlefield()).FindSecondaryTargets(GetBattlefield(), q.CastingPosition, mainTargets);
                }

                // Scans BattlefieldSize*4 positions and compares the same slot in both
                // battlefields.
                for (int pos = 0; pos < GetBattlefield().BattlefieldSize * 4; pos++)
                {
                    NetCard card = GetBattlefield().GetCardFromBattleSlot(pos);
                    NetCard later = bf.GetCardFromBattleSlot(pos);

                    // When the slot is empty on either side no damage can be measured, so a main
                    // target there gets only a normal-size icon.
                    if (card == null || later == null)
                    {
                        //Highlight only potential Secondary targets
                        if (mainTargets != null && mainTargets.Contains(pos))
                        {
                            ShowTargetIndicator(pos, true, FInt.ZERO, false, true);
                        }
                    }
                    else if (!NetTypeAtomic.IsValid(card.Attributes) || !NetTypeAtomic.IsValid(later.Attributes))
                    {
                        Debug.LogError("[ERROR]attributes on card " + card.Name + " are invalid");
                    }
                    else
                    {
                        // Expected damage is the drop in shield plus the drop in health. Shield
                        // going from 5 to 2 and health from 10 to 8 gives 3 + 2 = 5. Healing gives
                        // a value of 0 or less, which is not drawn.
                        FInt dmg_shield = card.GetCA_SHIELD() - later.GetCA_SHIELD();
                        FInt dmg_life = card.GetCA_HEALTH() - later.GetCA_HEALTH();
                        FInt dmg = dmg_shield + dmg_life;

                        if (dmg > 0)
                        {
                            bool isTarget = mainTargets != null && mainTargets.Contains(pos);
                            bool isSecondaryTarget = secondaryTargets != null && secondaryTargets.Contains(pos);

                            // A damaged slot that is neither a main nor a secondary target gets no
                            // marker because showTarget is false. A main target ends up with both
                            // the animated marker from the first pass and this damage marker.
                            ShowTargetIndicator(pos, isTarget || isSecondaryTarget, dmg, isTarget);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stops the preview cycle and destroys its markers; manual selection markers are left in
        /// place.
        /// </summary>
        public void HideTargetIndicators()
        {
            if (visualiseExpectedDamage != null)
                StopCoroutine(visualiseExpectedDamage);

            if (skillTargetsGO == null)
                return;

            foreach (GameObject go in skillTargetsGO)
                GameObject.Destroy(go);

            skillTargetsGO = null;
        }

        /// <summary>
        /// expectedDamage is shown only when justIcon is false. undecided is always passed as
        /// false, so these markers never get an animator.
        /// </summary>
        public void ShowTargetIndicator(int bfPos, bool showTarget, FInt expectedDamage = new FInt(), bool primary = true, bool justIcon = false)
        {
            if (GetBattlefield() == null || !GetBattlefield().IsBattleSlot(bfPos))
                return;

            // The list is created even when showTarget is false, so it can end up empty rather
            // than null.
            if (skillTargetsGO == null)
                skillTargetsGO = new List<GameObject>();

            if (showTarget)
            {
                //show target highlight
                GameObject go = TargetIndicatorUpdate(GetBattleSlots()[bfPos], true, expectedDamage, primary, false, justIcon);
                skillTargetsGO.Add(go);
            }
        }

        private void HideManualTargetIndicators()
        {
            if (skillTargetsManualGOs == null)
                return;

            foreach (GameObject go in skillTargetsManualGOs)
                GameObject.Destroy(go);

            skillTargetsManualGOs = null;
        }

        private void ShowManualTargetIndicator(int bfPos)
        {
            if (GetBattlefield() == null || !GetBattlefield().IsBattleSlot(bfPos))
                return;

            if (skillTargetsManualGOs == null)
                skillTargetsManualGOs = new List<GameObject>();

            //show target highlight
            GameObject go = ManualTargetIndicatorUpdate(GetBattleSlots()[bfPos]);
            skillTargetsManualGOs.Add(go);
        }

        /// <summary>
        /// No callbacks are passed, so the popup shows only the message, with both the cancel and
        /// the close button hidden.
        /// </summary>
        public void AnotherPlayerSelectingTargetsMessage(object sender, object data)
        {
            //Should be displayed for others that are not selecting
            TargetSelectingMessage(Localization.Get("UI_ANOTHER_PLAYER_TARGETTING"), false);
        }

        /// <summary>
        /// Applies the same guard as OpenTargetSelectionInfo before refreshing. It ignores skills
        /// whose targets are not chosen, real items on cards with owner ID 0 or below, and items
        /// already marked as selected.
        /// </summary>
        public void UpdateTargetSelection(NetBattlefield bf, NetQueueItem q)
        {
            if (q.GetNetSkill(bf).GetSubSkill().targets.targetCountRange.targetIndication != ETargetIndicationType.Chosen || (!q.Fake && bf.GetCardByID(q.CardID).PlayerOwnerID <= 0) || q.TargetsSelected)
                return;

            UpdateTargetSelection(bf, q, (o) => TargetSelectionFinished(q), (o) => TargetSelectionCanceled(q));
        }

        public void UpdateTargetSelection(NetBattlefield bf, NetQueueItem q, Callback callback, Callback callbackCancel)
        {
            // ShowSelectedTargets draws markers for curentTargetSelectionItem, not for q; if the
            // two differ, the markers show the other item's choice.
            ShowSelectedTargets();

            NetSkill qs = q.GetNetSkill(bf);
            if (!NetTypeAtomic.IsValid(q.Targets))
                q.Targets = new NetListInt(new List<int>());

            int count = q.Targets.value.Count;
            int min = qs.GetSubSkill().targets.targetCountRange.minimumCount;
            int max = qs.GetSubSkill().targets.targetCountRange.maximumCount;

            // Only the owner of the casting skill gets the count check and the buttons. For
            // example, with min 1, max 2 and nothing chosen yet, the invalid text appears with
            // confirm hidden and cancel available; choosing one or two slots shows confirm.
            if (qs.GetOwner(bf).PlayerOwnerID == RootNetworkManager.GetMyPlayerID())
            {
                if (count > max || count < min)
                {
                    TargetSelectingMessage(Localization.Get("UI_SELECT_TARGETS_INVALID", true, new Multitype<int, int, int>(count, min, max)), false, callback, callbackCancel);
                }
                else
                {
                    //valid selection can close
                    TargetSelectingMessage(Localization.Get("UI_SELECT_TARGETS", true, new Multitype<int, int, int>(count, min, max)), true, callback, callbackCancel);
                }
            }
            else
            {
                //Server says you selected already for sure
                TargetSelectingMessage(Localization.Get("UI_ANOTHER_PLAYER_TARGETTING"), allowContinue: false);
            }

            bf.CleanupCacheBuffers();
            parent.UpdateBattlefieldForSkillCast(bf, q);
        }

        /// <summary>
        /// Each click toggles the slot, so a second click on a chosen slot removes it. No upper
        /// limit is enforced here; going above the maximum only hides confirm in
        /// UpdateTargetSelection.
        /// </summary>
        public void SelectSlotForTarget(NetBattlefield bf, NetQueueItem q, int triggeredSlot)
        {
            Debug.Log("Selected slot " + triggeredSlot);

            q.EnsureTargetsField();

            if (q.Targets.value.Contains(triggeredSlot))
                q.Targets.value.Remove(triggeredSlot);
            else
                q.Targets.value.Add(triggeredSlot);

            UpdateTargetSelection(bf, q, (o) => TargetSelectionFinished(q), (o) => TargetSelectionCanceled(q));
        }

        /// <summary>
        /// The argument is cast to NetQueueItem without a type check. Cancel clears the UI and
        /// drops any chosen targets, but still marks the item as selected, so the guards skip it
        /// from then on. Only a real item reports the empty choice to the server; for a fake item
        /// nothing is sent.
        /// </summary>
        public void TargetSelectionCanceled(object o)
        {
            NetQueueItem q = o as NetQueueItem;

            parent.ClearCastingSlot();
            // A null message hides the popup and also clears curentTargetSelectionItem and the
            // manual markers.
            TargetSelectingMessage(null);
            parent.UpdateLocalStackItems(GetBattlefield());
            parent.UpdateBattlefieldNoCasting();
            if (!NetType.IsNullOrEmpty(q.Targets))
            {
                q.Targets = null;
            }
            q.TargetsSelected = true;
            if (!q.Fake)
            {
                PhotonManager.SendToServer(new TSEData(TSEvent.Events.TargetSelection, q));
            }
        }

        /// <summary>
        /// A fake item is turned into a cast request carrying the chosen targets, while a real item
        /// sends its updated targets as a TargetSelection event.
        /// </summary>
        public void TargetSelectionFinished(NetQueueItem q)
        {
            q.TargetsSelected = true;
            parent.ClearCastingSlot();
            TargetSelectingMessage(null);
            parent.UpdateLocalStackItems(GetBattlefield());
            parent.UpdateBattlefieldNoCasting();
            if (q.Fake)
            {
                // Fake is cleared before sending, so later checks treat the item as real.
                q.Fake = false;
                PhotonManager.SendToServer(new TSECastRequest(TSEvent.Events.CastSkillRequest, q.SkillID, -1, q.Targets.value));
            }
            else
            {
                PhotonManager.SendToServer(new TSEData(TSEvent.Events.TargetSelection, q));
            }
        }

        /// <summary>
        /// Clears all manual markers and redraws them from the stored item's targets; nothing is
        /// drawn while that item is null or has no targets.
        /// </summary>
        public void ShowSelectedTargets()
        {
            HideManualTargetIndicators(); //to cleanup main highlights

            if (curentTargetSelectionItem != null && !NetType.IsNullOrEmpty(curentTargetSelectionItem.Targets))
            {
                foreach (int pos in curentTargetSelectionItem.Targets.value)
                {
                    ShowManualTargetIndicator(pos);
                }
            }
        }

        /// <summary>
        /// With showTarget true, each call adds a new child under the slot's TargetContainer
        /// instead of reusing one. With showTarget false, it removes all children of the container
        /// and returns null.
        /// </summary>
        GameObject TargetIndicatorUpdate(GameObject go, bool showTarget, FInt expectedDamage = new FInt(), bool primary = true, bool undecided = false, bool justIcon = false)
        {
            var targetContainer = go.FindByName("TargetContainer", false);

            if (!showTarget && targetContainer.transform.childCount > 0)
            {
                targetContainer.transform.RemoveChildren();
            }
            else
            if (showTarget)
            {
                var newTarget = parent.skillTarget.Instantiate(targetContainer.transform);

                var targetIcon = newTarget.FindByName("TargetIcon", false);
                if (primary)
                {
                    // Primary targets are drawn at 1.5 times the normal icon size.
                    targetIcon.transform.localScale = new Vector3(1.5f, 1.5f, 1);
                }
                else
                {
                    targetIcon.transform.localScale = new Vector3(1, 1, 1);
                }

                //show expected damage in icon that is on the target
                TextMeshProUGUI targetValue;
                targetValue = newTarget.FindByNameGetComponent<TextMeshProUGUI>("Damage", false);

                // Undecided markers hide the damage text and its background and get a
                // CardTargetAnimator, which DrawValidSkillRolloverTargets then sets up.
                if (undecided)
                {
                    targetValue.gameObject.SetActive(false);
                    newTarget.FindByName("Bg2", false).SetActive(false);
                    newTarget.AddComponent<CardTargetAnimator>();
                }
                else
                {
                    // The damage is converted with ToInt and written after a sprite tag, so an
                    // expected damage of 5 shows the sprite followed by 5.
                    targetValue.text = "<sprite name=DamageNormal>" + expectedDamage.ToInt().ToString();
                }

                // justIcon hides the same text and background, even after the text was set above.
                if (justIcon)
                {
                    targetValue.gameObject.SetActive(false);
                    newTarget.FindByName("Bg2", false).SetActive(false);
                }

                return newTarget;
            }
            return null; //Targetting indications hidden or just destroyed
        }

        /// <summary>
        /// Manual choice markers use the separate skillTargetSelector prefab in the same container.
        /// </summary>
        GameObject ManualTargetIndicatorUpdate(GameObject go)
        {
            var targetContainer = go.FindByName("TargetContainer", false);

            var newTarget = parent.skillTargetSelector.Instantiate(targetContainer.transform);

            return newTarget;
        }


        //AKA Displaying a popup asking the player about stuff
        public void TargetSelectingMessage(string text, bool allowContinue = true, Callback callback = null, Callback callbackClose = null)
        {
            // A null text is the close path. The popup is hidden and the parent's busy flag
            // cleared only if the popup was showing, but the current item and the manual markers
            // are cleared either way.
            GameObject go = parent.targetSelection;
            if (text == null)
            {
                if (go.GetActive())
                {
                    go.SetActive(false);
                    parent.SetBusy(false);
                }

                curentTargetSelectionItem = null;
                HideManualTargetIndicators();
                return;
            }
            else
            {
                go.SetActive(true);
            }

            TextMeshProUGUI xText = go.FindByNameGetComponent<TextMeshProUGUI>("Message2Text", false);
            xText.text = text;

            //Setup accept button
            Button xScrollRect = parent.GetSelectable<Button>("ButtonConfirm");
            xScrollRect.gameObject.SetActive(allowContinue);
            // Listeners are removed before adding, so repeated calls during one selection replace
            // the handler instead of stacking several that would all fire on one click.
            xScrollRect.onClick.RemoveAllListeners();
            if (callback != null)
                xScrollRect.onClick.AddListener(() => callback(null));

            //Setup close button
            xScrollRect = parent.GetSelectable<Button>("ButtonCancel");
            // The cancel button appears only when a close callback is given, so messages shown
            // without callbacks cannot be cancelled from the popup.
            xScrollRect.gameObject.SetActive(callbackClose != null);
            xScrollRect.onClick.RemoveAllListeners();
            if (callbackClose != null)
                xScrollRect.onClick.AddListener(() => callbackClose(null));

            //Cleanup close button
            xScrollRect = parent.GetSelectable<Button>("ButtonClose");
            // The close button is always hidden while this popup is in use.
            xScrollRect.gameObject.SetActive(false);
        }
    }
}
