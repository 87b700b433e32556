using System.Collections.Generic;
using System.Text;
using PrinoVio;
using Thea2.Common;
using Thea2.General;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Thea2.Client
{
    /// <summary>
    /// Shows the outcome FightInfo computed for an automatic resolution, over the FightInfo screen.
    /// The result is NOPreFightGroupsInfo.CalculateAutoFight's grade: 1 lost, 2 won with a death,
    /// 3 won badly hurt, 4 won lightly hurt, 5 won unhurt. ButtonAccept sends the outcome to the
    /// server as the fight's resolution and closes FightInfo with this popup; ButtonCancel returns
    /// to FightInfo.
    /// </summary>
    public class PopupAutoresolve : ScreenBase
    {
        public TextMeshProUGUI resultLabel;
        public TextMeshProUGUI changesLabel;

        private int result;
        private List<Multitype<int, int>> changes;

        /// <summary>
        /// The grade and the health change per character (entity ID, change). May be called before
        /// the popup has started; it is shown once it has.
        /// </summary>
        public void SetData(int result, List<Multitype<int, int>> changes)
        {
            this.result = result;
            this.changes = changes;

            if (stateStatus >= StateStatus.Started && stateStatus <= StateStatus.Running)
            {
                UpdateScreen();
            }
        }

        public override void OnStart()
        {
            base.OnStart();
            UpdateScreen();
        }

        private void UpdateScreen()
        {
            if (resultLabel != null)
            {
                resultLabel.text = Localization.Get("UI_AUTORESOLVE_RESULT_" + result);
            }

            if (changesLabel != null)
            {
                StringBuilder sb = new StringBuilder();
                if (changes != null)
                {
                    foreach (Multitype<int, int> change in changes)
                    {
                        // For example "Mila -3".
                        sb.Append(GetEntityName(change.t0));
                        sb.Append(' ');
                        sb.Append(change.t1 > 0 ? "+" + change.t1 : change.t1.ToString());
                        sb.Append('\n');
                    }
                }
                changesLabel.text = sb.ToString();
            }
        }

        /// <summary>The name of a character of either side of the fight, or its ID if it is not found.</summary>
        private string GetEntityName(int id)
        {
            FightInfo fightInfo = GetParentAs<FightInfo>();
            if (fightInfo != null && fightInfo.infoData != null)
            {
                foreach (ClientEntityList list in new ClientEntityList[] { fightInfo.infoData.groupA, fightInfo.infoData.groupB })
                {
                    if (list == null || list.GetEntities() == null)
                    {
                        continue;
                    }
                    ClientEntity ce = list.GetEntities().Find(o => o.Id == id);
                    if (ce != null)
                    {
                        return ce.GetName();
                    }
                }
            }
            return id.ToString();
        }

        protected override bool ButtonClick(Selectable s)
        {
            if (base.ButtonClick(s))
            {
                return true;
            }

            switch (s.name)
            {
                case "ButtonAccept":
                    {
                        PhotonManager.SendToServer(new NOCSFightInfoResponse()
                        {
                            manualResolve = false,
                            changes = changes,
                            winSide = result > 1
                        });
                        // Closing FightInfo closes this popup with it.
                        FightInfo fightInfo = GetParentAs<FightInfo>();
                        if (fightInfo != null)
                        {
                            UIManager.Close(fightInfo);
                        }
                        else
                        {
                            UIManager.Close(this);
                        }
                        return true;
                    }
                case "ButtonCancel":
                    UIManager.Close(this);
                    return true;
                default:
                    return false;
            }
        }
    }
}
