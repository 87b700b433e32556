/*
 * A client-to-server order carrying the sender's game version, database hash and module hashes.
 * Gather fills only the version and database hash. When the order is activated on the receiving
 * side, the whole order is stored as the sending player's contentHash.
 */
using ProtoBuf;
using System.Collections.Generic;
using PrinoVio;
using Thea2.Client;
using Thea2.Server;

namespace Thea2.Common
{
    [ProtoContract]
    public class NOCSGameContentHash : NOrder
    {
        [ProtoMember(1)]
        public string gameVersion;

        [ProtoMember(2)]
        public string dbHash;

        [ProtoMember(3)]
        public string modulesHash;

        [ProtoMember(4)]
        public List<Multitype<string, string>> individualModuleHash;

        public NOCSGameContentHash() { }

        public void Gather()
        {
            gameVersion = DBVersionControl.GetGameVersion();
            dbHash = DBVersionControl.GetDBVersion();
        }

        public override void Activate(NONetworkOrder source)
        {
            base.Activate(source);

            // The player is looked up by the Photon sender ID of the wrapping network order.
            SPlayer sp = GameInstance.Get().GetPlayer(source.sender);

            sp.contentHash = this;
        }
    }
}
