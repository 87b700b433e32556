/*
 * Runs the server side of the demo. A lazily created singleton moves through the Stage values and
 * broadcasts each new stage to every player. If the first player group has no living character,
 * End is broadcast.
 */
using Thea2.Server;

namespace Thea2.Common
{
    public class ServerDemoManager
    {
        public enum Stage
        {
            Start,
            Event1,
            Event2,
            Event3,
            Event4,
            End,
        }

        public Stage stage;

        public static ServerDemoManager instance;

        public void Advance()
        {
            if(stage == Stage.End) { return; }
            // The stage moves forward by one per call: Event4 becomes End, and later calls return
            // before sending anything.
            stage++;
            PhotonManager.SendToAllPlayers(new NODemo() {stage = this.stage});
            if(GameInstance.Get().GetValidPlayerGroups() == null || GameInstance.Get().GetValidPlayerGroups().Count == 0)
            {
                ServerManager.Get().InitializeForDemo();
            }
            
            // Only the first valid group is checked; when none of its characters has positive
            // physical health End is broadcast, while the local stage keeps its advanced value.
            var atLeastOneCharAlive = GameInstance.Get().GetValidPlayerGroups()[0].characters.Find((o) => o.Get().attributes.GetFinal(DBDef.TAG.HEALTH_PHYSICAL) > 0) != null;
            if (!atLeastOneCharAlive)
            {
                PhotonManager.SendToAllPlayers(new NODemo() { stage = Stage.End });
            }
        }

        public static ServerDemoManager Get()
        {
            if(instance == null)
            {
                instance = new ServerDemoManager();
            }
            return instance;
        }
    }
}
