/*
 * Holds one player's side of a card battle for serialization: an ID, the remaining action points,
 * the hand, graveyard and deck as integer lists, and a per-round action point schedule in ApOrder.
 * The list setters call MarkLivingObjectsDirty only when a different list instance is assigned.
 */
using ProtoBuf;
using Thea2.Common;

namespace Thea2.Common
{
    [ProtoContract]
    public class NetCardPlayerData : NetTypeAdvanced
    {
        int id;
        int apLeft;
        NetListInt handCards;
        NetListInt graveCards;
        NetListInt deckCards;
        NetListInt apOrder;

        [ProtoMember(1)]
        public int Id
        {
            get { return id; }
            set { id = value; }
        }
        [ProtoMember(2)]
        public int ApLeft
        {
            get { return apLeft; }
            set { apLeft = value; }
        }
    

        [ProtoMember(10)]
        public NetListInt HandCards
        {
            get { return handCards; }
            set
            {
                if ((object)handCards != (object)value)
                    MarkLivingObjectsDirty();
                handCards = value;
            }
        }
        [ProtoMember(11)]
        public NetListInt GraveCards
        {
            get { return graveCards; }
            set
            {
                if ((object)graveCards != (object)value)
                    MarkLivingObjectsDirty();
                graveCards = value;
            }
        }  
        [ProtoMember(12)]
        public NetListInt DeckCards
        {
            get { return deckCards; }
            set
            {
                if ((object)deckCards != (object)value)
                    MarkLivingObjectsDirty();
                deckCards = value;
            }
        }
        [ProtoMember(13)]
        public NetListInt ApOrder
        {
            get { return apOrder; }
            set
            {
                if ((object)apOrder != (object)value)
                    MarkLivingObjectsDirty();
                apOrder = value;
            }
        }
    
        public NetCardPlayerData()
        {

        }

        /// <summary>
        /// Creates empty hand, graveyard and deck lists but leaves ApOrder null, which
        /// GetAPForOffsetTurn treats as having no schedule.
        /// </summary>
        public NetCardPlayerData(int id)
        {
            this.Id = id;            
            HandCards = new NetListInt(null, -1);
            GraveCards = new NetListInt(null, -1);
            DeckCards = new NetListInt(null, -1);
        }     

        /// <summary>
        /// Turns the battlefield turn into a round by halving it, then looks offest rounds ahead in
        /// ApOrder; a missing schedule or an index past its end returns 0. Example: turn 5 with
        /// offset 1 reads ApOrder[3].
        /// </summary>
        public int GetAPForOffsetTurn(int offest, NetBattlefield bf)
        {
            int reg = bf.CurentTurn / 2;
            int ind = reg + offest;

            if (NetTypeAtomic.IsValid(ApOrder))
                if (ApOrder.value.Count > ind)                
                    return ApOrder.value[ind];

            return 0;
        }
    }
}
