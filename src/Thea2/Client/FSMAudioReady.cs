/*
 * Empty PlayMaker state in the Audio category; all behavior is inherited from StateBaseFSM.
 */
using HutongGames.PlayMaker;

namespace Thea2.Client
{
    [ActionCategory(ActionCategory.Audio)]
    public class FSMAudioReady
        : StateBaseFSM
    {
    }
}
