/*
 * Applies player edits to an entity's name and description, looked up by entityID. Characters take
 * both the name and the private story. Groups take only the name. Empty or null strings leave a
 * value unchanged, and no reply is sent.
 */
using ProtoBuf;
using PrinoVio;
using Thea2.Client;
using Thea2.Server;

namespace Thea2.Common
{
    [ProtoContract]
    public class NOCSUpdateEntityInfo : NOrder
    {
        [ProtoMember(1)]
        public int entityID;

        [ProtoMember(2)]
        public string nameChange;

        [ProtoMember(3)]
        public string desciptionChange;

        public NOCSUpdateEntityInfo() { }

        public override void Activate(NONetworkOrder source)
        {
            base.Activate(source);           
            
            Entity e = EntityManager.Get(entityID, true);

            // The is checks also fail for a null lookup result, so unknown IDs and other entity
            // types are ignored.
            if (e is Character)
            {
                if (!string.IsNullOrEmpty(nameChange))
                    (e as Character).name = nameChange;

                if (!string.IsNullOrEmpty(desciptionChange))
                    (e as Character).privateStory = desciptionChange;
            }
            else if (e is Group)
            {
                if (!string.IsNullOrEmpty(nameChange))
                    (e as Group).groupName = nameChange;
            }

        }

    }
}
