using ProtoBuf;
using System.Collections.Generic;
using PrinoVio;
using Thea2.Server;

namespace Thea2.Common
{
    /// <summary>
    /// Sent with protobuf-net. The ProtoMember numbers identify fields on the wire, so existing
    /// numbers must not be reused or changed.
    /// </summary>
    [ProtoContract]
    public class AdventureEventDataChange
    {
        [ProtoMember(1)]
        public int instanceID;

        [ProtoMember(2)]
        public string name;

        [ProtoMember(3)]
        public string graphic;

        [ProtoMember(4)]
        public bool character;

        [ProtoMember(5)]
        public int count;

        [ProtoMember(6)]
        public int playerID;

        [ProtoMember(10)] //field types and data to show changes
        public List<AdventureEventDataBlock> advChanges = new List<AdventureEventDataBlock>();

        [ProtoMember(20)] //quick cache of client data to reduce loadtimes
        public ClientEntity ciData;

        /// <summary>
        /// Any entity that is not a Character is handled as an ItemBase. Name and graphic then come
        /// from its description info.
        /// </summary>
        public void GatherReferenceInfo(EntityInstance ei)
        {
            instanceID = ei.ID;
            if (ei is Character)
            {
                Character c = ei as Character;
                character = true;
                name = c.name;
                graphic = c.graphic;
                
                ciData = new ClientEntityCharacter(c);
            }
            else
            {
                ItemBase ib = ei as ItemBase;
                character = false;
                name = ib.GetDescriptionInfo().name;
                graphic = ib.GetDescriptionInfo().iconName;
                // The item client cache is built with a count of 1.
                ciData= new ClientEntityItem(ib, 1, true,true);
            }


        }
    }

    /// <summary>
    /// One changed field. tagDBName or skillData identifies the field, and finalValue holds its
    /// total after the change.
    /// </summary>
    [ProtoContract]
    public class AdventureEventDataBlock
    {
        //field data
        [ProtoMember(1)]
        public string tagDBName;
        [ProtoMember(2)]
        public NetSkillData skillData;
        [ProtoMember(3)] //if this is set, that mean data was changed and not only generated (for changes that still need to be tracked)
        public FInt changeValue;
        //and sum
        [ProtoMember(4)]
        public FInt finalValue;

    }






}
