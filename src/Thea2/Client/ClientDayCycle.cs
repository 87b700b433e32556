/*
 * Drives lighting by toggling camera Animator booleans named after day parts: the stored previous
 * part is cleared, the current turn's part set, then remembered.
 */
using UnityEngine;

namespace Thea2.Client
{
    public class ClientDayCycle
    {
        private static GameplayUtils.DayCycle previous;

        public static void UpdateLighting()
        {
            int turnNumber = FSMCoreGame.GetTurnData().turnNumber;
            GameplayUtils.DayCycle nextDay = GameplayUtils.GetDayPart(turnNumber);

            Animator animator = CameraControler.Get().gameObject.GetComponent<Animator>();
            // On the first call previous holds the enum's default value.
            animator.SetBool(previous.ToString(), false);
            animator.SetBool(nextDay.ToString(), true);

            previous = nextDay;
        }
    }
}
