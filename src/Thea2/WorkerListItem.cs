/*
 * Inspector-set references for one worker row: portrait and task images, three health bars, a task
 * object, the name and skill labels, and two roll-over areas. The class holds no logic.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using TMPro;
using PrinoVio;

using Thea2.Common;

namespace Thea2
{
    public class WorkerListItem : MonoBehaviour
    {
        public RawImage characterImage;
        public RawImage currentTaskImage;
        public Image physicalHP;
        public Image mentalHP;
        public Image spiritualHP;
        public GameObject currentTask;
        public TextMeshProUGUI characterName;
        public TextMeshProUGUI relevantSkill;
        public TextMeshProUGUI craftingSkill;
        public TextMeshProUGUI gatheringSkill;
        public TextMeshProUGUI ritualsSkill;
        public TextMeshProUGUI researchSkill;
        public UIRollOverOut characterRollOver;
        public UIRollOverOut taskRollOver;
    }
}
