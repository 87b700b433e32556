/*
 * Two orders over a player's favourite crafting recipes: one sends the stored list back to the
 * requester, the other overwrites it with the client's list. Both pass the list through a protobuf
 * deep clone, so the stored list and the message never hold the same objects.
 */
using System.Collections.Generic;
using ProtoBuf;
using Thea2.Server;
using UnityEngine;

namespace Thea2.Common
{

    [ProtoContract]
    public class NOCSGetFavorites : NOrder
    {
        public NOCSGetFavorites()
            : base()
        {
        }

        public override void Activate(NONetworkOrder source)
        {
            SPlayer s = GameInstance.Get().GetPlayer(source.sender);
            if (s == null)
            {
                Debug.LogError("[ERROR]Player not found!");
                return;
            }
            // Unknown senders get no reply, only a logged error.
            PhotonManager.SendToPlayer(new NOFavouriteRecipes
            {
                favoriteRecipes = ProtoBuf.Serializer.DeepClone(s.favoriteRecipes)
            }, s, PhotonManager.EPhotonMessageID.ServerAnswer);
        }
    }

    [ProtoContract]
    public class NOCSUpdateFavoriteRecipes: NOrder
    {
        [ProtoMember(1)]
        public List<CraftingTask> favorites;

        public NOCSUpdateFavoriteRecipes()
            : base()
        {
        }

        public override void Activate(NONetworkOrder source)
        {
            SPlayer s = GameInstance.Get().GetPlayer(source.sender);
            s.favoriteRecipes = ProtoBuf.Serializer.DeepClone(favorites);
        }

    }
}
