/*
 * Gives each remote player its own numbered, in-order message stream over a send callback that is
 * not reliable, and does the acknowledging and resending itself. SendMessage numbers each outgoing
 * message per player, starting at 1, and queues it. SenderUpdate sends, in order, the messages
 * after the last sent number. A ping from the peer then moves that number back to what the peer
 * actually received and drops the acknowledged messages, so anything lost is sent again. On the
 * receiving side, ReciveMessage stores messages by their number and PullMessages passes them on
 * strictly in sequence, discarding duplicates.
 */
using Thea2.Common;
using System.Collections.Generic;
using System.IO;
using ProtoBuf;
using System;

namespace Thea2.General
{
    public class RootNetworkComponent
    {
        /// <summary>
        /// Soft byte budget for one SenderUpdate pass per player. It is checked before each
        /// message, so a pass can overshoot it: at 4000 bytes a 500-byte message still goes out
        /// (4500 in total), and only then does the loop stop.
        /// </summary>
        const int dataLimit = 4096;

        /// <summary>
        /// Outgoing messages per target player, in ascending messageID order. An entry stays here
        /// after being sent and is removed only when SetTemporalSendIndex is called with clearOld.
        /// </summary>
        Dictionary<int, List<RootDataMessage>> sendMessages = new Dictionary<int, List<RootDataMessage>>();
        /// <summary>
        /// Incoming messages per sending player, in arrival order, held until PullMessages can
        /// deliver them in sequence.
        /// </summary>
        Dictionary<int, List<RootDataMessage>> recivedMessages = new Dictionary<int, List<RootDataMessage>>();
        /// <summary>
        /// Last sequence number given out per player. GetNewIndexForSending pre-increments it, so
        /// numbering starts at 1.
        /// </summary>
        Dictionary<int, int> sendMessageIndexes = new Dictionary<int, int>();
        Dictionary<int, int> recivedMessageIndexes = new Dictionary<int, int>();
        /// <summary>
        /// Highest messageID sent so far to each player. SenderUpdate raises it, and an
        /// acknowledgement may lower it again, which makes the unacknowledged messages after it
        /// eligible for resending.
        /// </summary>
        Dictionary<int, int> temporalSendMessageIndexes = new Dictionary<int, int>();
        /// <summary>
        /// Highest messageID delivered in order from each player. Pings report this value back to
        /// the sender as its acknowledgement.
        /// </summary>
        Dictionary<int, int> temporalRecivedMessageIndexes = new Dictionary<int, int>();

        public RootNetworkComponent()
        {}

        /// <summary>
        /// The message object is queued as it is and is only stamped with its messageID and sender
        /// when SenderUpdate serializes it.
        /// </summary>
        public void SendMessage(int player, NetworkBase message)
        {
            int mesageIndexForPlayer = GetNewIndexForSending(player);

            if (!sendMessages.ContainsKey(player))
                sendMessages[player] = new List<RootDataMessage>();

            sendMessages[player].Add(new RootDataMessage(mesageIndexForPlayer, message));
        }

        /// <summary>
        /// The sender is resolved through the manager's network-to-player map, so this must run
        /// after the player list has arrived or the message is filed under player 0. Nothing is
        /// ordered here; sequencing happens in PullMessages.
        /// </summary>
        public void ReciveMessage(byte eventcode, byte[] data, int senderid)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                NetworkBase message = Serializer.Deserialize<NetworkBase>(stream);
                int player = RootNetworkManager.GetPlayerFromNetworkID(senderid);
                UnityEngine.Debug.Log("Message " + message.keyID + " received from " + player);

                if (!recivedMessages.ContainsKey(player))
                    recivedMessages[player] = new List<RootDataMessage>();

                recivedMessages[player].Add(new RootDataMessage(message.messageID, message));
            }
        }

        /// <summary>
        /// Runs every frame. For each player it walks the queue and sends only the message whose ID
        /// is one past the last sent, advancing that index each time, so several consecutive
        /// messages can go out in one pass. With IDs 3,4,5 queued and a last-sent index of 2, it
        /// sends 3, then 4, then 5.
        /// </summary>
        public void SenderUpdate(RootNetworkManager.MessageSenderCallback callback, byte messageDirection)
        {
            if (sendMessages == null)
                return;

            foreach (var message in sendMessages)
            {
                if (message.Value.Count > 0)
                {
                    int packetSize = 0;

                    foreach (var singleMessage in message.Value)
                    {
                        if (packetSize > dataLimit)
                            break;

                        int curIndexP = GetTemporalSendIndex(message.Key);

                        // Messages at or below the last-sent index were already transmitted and
                        // are skipped until an acknowledgement lowers the index.
                        if (singleMessage.messageID == curIndexP + 1)
                        {
                            using (MemoryStream stream = new MemoryStream())
                            {
                                singleMessage.message.messageID = singleMessage.messageID;
                                singleMessage.message.sender = RootNetworkManager.GetMyPlayerID();

                                Serializer.Serialize(stream, singleMessage.message);
                                // MemoryStream.GetBuffer returns the whole internal buffer, which
                                // can be longer than what was written, so only the first Position
                                // bytes are copied.
                                var docBytes = new byte[stream.Position];
                                Array.Copy(stream.GetBuffer(), docBytes, stream.Position);

                                packetSize += docBytes.Length;
                                SetTemporalSendIndex(message.Key, curIndexP + 1);

                                int network = RootNetworkManager.GetNetworkFromPlayerID(message.Key);

                                // The send is passed false for reliable; recovering lost messages
                                // depends on the ping acknowledgement and the resend loop.
                                callback(network, messageDirection, docBytes, false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Delivers each player's messages strictly in sequence by comparing each one with the last
        /// delivered ID plus one. Because the list is scanned once in arrival order, an
        /// out-of-order arrival can wait for a later call. With last delivered 0 and list [2,1],
        /// this pass delivers 1 only, and 2 is delivered on the next call.
        /// </summary>
        public void PullMessages(RootNetworkManager.MessageHandlerCallback callback, byte messageDirection)
        {
            if (recivedMessages == null)
                return;

            foreach (var message in recivedMessages)
            {
                if (message.Value == null)
                    continue;

                List<RootDataMessage> processed = message.Value;

                foreach (var singleMessage in processed)
                {
                    int curIndexC = GetTemporalRecivedIndex(message.Key);
                    if (singleMessage.messageID == curIndexC + 1)
                    {
                        SetTemporalRecivedIndex(message.Key, curIndexC + 1);
                        callback(messageDirection, singleMessage.message);
                    }
                }

                // After the scan, anything at or below the delivered index is either already
                // handled or a duplicate, so it is dropped. A duplicate copy of 1 that comes later
                // in the list is skipped above, because the index is already 1, and removed here.
                int accualIndex = GetTemporalRecivedIndex(message.Key);

                if (recivedMessages.ContainsKey(message.Key) && recivedMessages[message.Key] != null)
                    for (int i = 0; i < processed.Count; i++)
                    {
                        if (processed[i].messageID <= accualIndex)
                        {
                            processed.RemoveAt(i);
                            i--;
                        }
                    }
            }
        }

        int GetTemporalSendIndex(int playerID)
        {
            if (!temporalSendMessageIndexes.ContainsKey(playerID))
                temporalSendMessageIndexes[playerID] = 0;

            return temporalSendMessageIndexes[playerID];
        }

        /// <summary>
        /// Used both by SenderUpdate to record progress and by the ping handler to record the
        /// peer's acknowledgement. With clearOld, the queued messages up to setIndex are removed:
        /// an acknowledgement of 4 drops IDs 1–4 and sets the next send to 5.
        /// </summary>
        public void SetTemporalSendIndex(int playerID, int setIndex, bool clearOld=false)
        {
            if (!temporalSendMessageIndexes.ContainsKey(playerID))
                temporalSendMessageIndexes[playerID] = 0;

            temporalSendMessageIndexes[playerID] = setIndex;

            if(clearOld && sendMessages.ContainsKey(playerID) && sendMessages[playerID] != null)
            {
                List<RootDataMessage> processed = sendMessages[playerID];

                // Stepping i back after RemoveAt keeps the element that moved into slot i from
                // being skipped.
                for (int i = 0; i < processed.Count; i++)
                {
                    if (processed[i].messageID <= setIndex)
                    {
                        processed.RemoveAt(i);
                        i--;
                    }
                }
            }
        }

        public int GetTemporalRecivedIndex(int playerID)
        {
            if (!temporalRecivedMessageIndexes.ContainsKey(playerID))
                temporalRecivedMessageIndexes[playerID] = 0;

            return temporalRecivedMessageIndexes[playerID];
        }

        public void SetTemporalRecivedIndex(int playerID, int setIndex)
        {
            if (!temporalRecivedMessageIndexes.ContainsKey(playerID))
                temporalRecivedMessageIndexes[playerID] = 0;

            temporalRecivedMessageIndexes[playerID] = setIndex;
        }

        /// <summary>
        /// The first call for a player returns 1, and each later call returns one more.
        /// </summary>
        int GetNewIndexForSending(int playerID)
        {
            if (!sendMessageIndexes.ContainsKey(playerID))
                sendMessageIndexes[playerID] = 0;

            return ++sendMessageIndexes[playerID];
        }
    }
}
