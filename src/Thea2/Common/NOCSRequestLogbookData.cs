/*
 * Updates which adventure-history stories the sender follows and then replies with the logbook
 * contents. When makeChanges is set, eventsToFollow is read as a list of story indices. For every
 * story, the sender is added to its followers if the story's index is listed and removed if it is
 * not.
 */
using PrinoVio;
using Thea2.Server;
using Thea2.Client;
using ProtoBuf;
using System;
using System.Collections.Generic;

namespace Thea2.Common
{
    [ProtoContract]
    public class NOCSRequestLogbookData : NOrder
    {
        [ProtoMember(1)]
        public bool makeChanges;

        [ProtoMember(2)]
        public List<int> eventsToFollow;

        public NOCSRequestLogbookData() { }

        public override void Activate(NONetworkOrder source)
        {
            base.Activate(source);

            if (makeChanges)
            {
                // If there is no story list, the method returns before the reply, so the sender
                // gets no logbook data.
                List<AHStory> stories = GameInstance.Get().adventreHistory.stories;
                if (stories == null)
                {
                    return;
                }

                // A null list counts as empty, which makes the sender unfollow every story.
                if (eventsToFollow == null)
                {
                    eventsToFollow = new List<int>();
                }


                // Example: with 3 stories and eventsToFollow [1], the sender follows story 1 and
                // is removed from stories 0 and 2. Indices of 3 or more match nothing.
                for (int i = 0; i < stories.Count; i++)
                {
                    if (eventsToFollow.Contains(i))
                    {
                        if (stories[i].playersFollowing == null)
                        {
                            stories[i].playersFollowing = new List<int>();
                        }
                        // The Contains check keeps each player listed at most once per story.
                        if (!stories[i].playersFollowing.Contains(source.sender))
                        {
                            stories[i].playersFollowing.Add(source.sender);
                        }
                    }
                    else
                    {
                        if (stories[i].playersFollowing == null)
                        {
                            continue;
                        }
                        if (stories[i].playersFollowing.Contains(source.sender))
                        {
                            stories[i].playersFollowing.Remove(source.sender);
                        }
                    }
                }
            }

            // The reply is sent whether or not makeChanges was set, so the order also serves as a
            // plain read.
            NOLogbookData logbookContent = new Thea2.Common.NOLogbookData();
            logbookContent.Initialize();

            PhotonManager.SendToPlayer(logbookContent, source.sender, PhotonManager.EPhotonMessageID.ServerAnswer);
        }
    }
}
