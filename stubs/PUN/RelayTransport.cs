// Stands in for the Photon client library's connection to the Photon cloud: an IPunTransport that reaches a RelayServer over TCP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;

/// <summary>
/// PUN's network through a <see cref="RelayServer"/>. Set <c>PhotonNetwork.Transport = new
/// RelayTransport()</c> before connecting.
///
/// Where it connects: with PhotonServerSettings.HostType SelfHosted and a ServerAddress, to
/// ServerAddress:ServerPort; otherwise (Photon cloud, best region, not set, or no address) to
/// <see cref="StandInAddress"/>:<see cref="StandInPort"/>, by default 127.0.0.1 and
/// <see cref="DefaultPort"/>, never to a Photon address.
///
/// Connecting, and all socket reading and writing, run on background threads; what arrives is
/// reported to the NetworkingPeer, which applies it on the main thread. A connection that does
/// not answer as a relay within NetworkingPeer.DisconnectTimeout fails with
/// DisconnectCause.ExceptionOnConnect. A connection lost later (the relay stopped, or the master
/// client dropped this player with CloseConnection) reports OnConnectionFail with
/// DisconnectByServerLogic (InternalReceiveException after a socket error), then
/// OnDisconnectedFromPhoton.
///
/// Event contents may be null, bool, byte, short, int, long, float, double, string, byte[], int[],
/// object[] and ExitGames.Client.Photon.Hashtable, nested; RaiseEvent refuses (logs an error and
/// returns false) anything else.
/// </summary>
public class RelayTransport : IPunTransport
{
    /// <summary>The relay's port when nothing else is said (also ServerSettings' default port).</summary>
    public const int DefaultPort = 5055;

    /// <summary>The relay's address when the settings name the Photon cloud or no address.</summary>
    public const string DefaultAddress = "127.0.0.1";

    private readonly object sync = new object();
    private Session current;
    private NetworkingPeer peer;

    public RelayTransport()
    {
        StandInAddress = DefaultAddress;
        StandInPort = DefaultPort;
    }

    /// <summary>Where to connect instead of the Photon cloud (and when the settings give no address).</summary>
    public string StandInAddress { get; set; }

    /// <summary>The port used with <see cref="StandInAddress"/>.</summary>
    public int StandInPort { get; set; }

    #region IPunTransport

    public bool Connect(NetworkingPeer peer, ServerSettings settings, string gameVersion)
    {
        string host;
        int port;
        ChooseEndpoint(settings, out host, out port);
        int timeout = peer.DisconnectTimeout > 0 ? peer.DisconnectTimeout : 10000;
        Session session = new Session(peer, host, port, gameVersion ?? string.Empty, timeout);
        Session old;
        lock (sync)
        {
            this.peer = peer;
            old = current;
            current = session;
        }
        if (old != null)
        {
            End(old);
        }
        Thread opener = new Thread(() => Open(session));
        opener.IsBackground = true;
        opener.Name = "relay connect";
        opener.Start();
        return true;
    }

    public void Disconnect()
    {
        lock (sync)
        {
            Session session = current;
            current = null;
            if (session != null)
            {
                End(session);
            }
            // PhotonNetwork.Disconnect waits for the answer; switching to offline mode while
            // connecting only drops the attempt.
            if (peer != null && peer.State == ClientState.Disconnecting)
            {
                peer.ReportDisconnected();
            }
        }
    }

    /// <summary>
    /// The lobby argument is not sent to the relay, so every lobby name and type reaches it as the
    /// same request, unlike Photon, where each TypedLobby name and type is a separate lobby with
    /// its own room list.
    /// </summary>
    public bool JoinLobby(TypedLobby lobby)
    {
        return Send(RelayWire.Frame(RelayWire.JoinLobby, w => { }));
    }

    public bool LeaveLobby()
    {
        return Send(RelayWire.Frame(RelayWire.LeaveLobby, w => { }));
    }

    /// <summary>
    /// Only the room name, MaxPlayers, IsOpen, IsVisible and the local nick name go to the relay.
    /// The typedLobby argument and the PlayerTtl, EmptyRoomTtl and CleanupCacheOnLeave options are
    /// dropped here, while Photon passes them to its server, which applies them to the room.
    /// </summary>
    public bool CreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby)
    {
        RoomOptions options = roomOptions ?? new RoomOptions();
        string nickName = NickName();
        return Send(RelayWire.Frame(RelayWire.CreateRoom, w =>
        {
            w.Write(roomName ?? string.Empty);
            w.Write(options.MaxPlayers);
            w.Write(options.IsOpen);
            w.Write(options.IsVisible);
            w.Write(nickName);
        }));
    }

    public bool JoinRoom(string roomName)
    {
        string nickName = NickName();
        return Send(RelayWire.Frame(RelayWire.JoinRoom, w =>
        {
            w.Write(roomName ?? string.Empty);
            w.Write(nickName);
        }));
    }

    /// <summary>
    /// becomeInactive is ignored and the request is the same plain leave either way, unlike Photon,
    /// where leaving as inactive keeps the player's slot in the room for the room's PlayerTtl.
    /// </summary>
    public bool LeaveRoom(bool becomeInactive)
    {
        return Send(RelayWire.Frame(RelayWire.LeaveRoom, w => { }));
    }

    /// <summary>
    /// sendReliable is ignored, because every frame goes over one TCP stream. Unreliable events
    /// therefore arrive in order or the connection fails, where Photon may drop them over UDP. Of
    /// the options, only Receivers and TargetActors reach the relay.
    /// </summary>
    public bool RaiseEvent(byte eventCode, object eventContent, bool sendReliable, RaiseEventOptions options)
    {
        byte[] content;
        try
        {
            // Encoding takes only the types named in the class summary. Photon's serializer also
            // carries others, such as string[], typed dictionaries and registered custom types;
            // for those, this stub logs an error and RaiseEvent returns false.
            content = RelayContent.Encode(eventContent);
        }
        catch (NotSupportedException e)
        {
            UnityEngine.Debug.LogError("RaiseEvent failed: " + e.Message);
            return false;
        }
        int[] targets = options == null ? null : options.TargetActors;
        ReceiverGroup receivers = options == null ? ReceiverGroup.Others : options.Receivers;
        return Send(RelayWire.Frame(RelayWire.RaiseEvent, w =>
        {
            w.Write(eventCode);
            w.Write((byte)receivers);
            w.Write(targets == null ? -1 : targets.Length);
            if (targets != null)
            {
                foreach (int target in targets)
                {
                    w.Write(target);
                }
            }
            w.Write(content.Length);
            w.Write(content);
        }));
    }

    public bool CloseConnection(int actorId)
    {
        return Send(RelayWire.Frame(RelayWire.CloseConnection, w => w.Write(actorId)));
    }

    /// <summary>Fails a connection whose relay has not answered within the timeout.</summary>
    public void Service()
    {
        Session late = null;
        lock (sync)
        {
            Session session = current;
            if (session != null && !session.Welcomed && session.Clock.ElapsedMilliseconds > session.TimeoutMs)
            {
                late = session;
            }
        }
        if (late != null)
        {
            Fail(late, DisconnectCause.ExceptionOnConnect);
        }
    }

    #endregion

    #region Connection (background threads)

    private void ChooseEndpoint(ServerSettings settings, out string host, out int port)
    {
        string address = settings == null || settings.ServerAddress == null ? string.Empty : settings.ServerAddress.Trim();
        if (settings == null || settings.HostType != ServerSettings.HostingOption.SelfHosted || address.Length == 0)
        {
            host = string.IsNullOrEmpty(StandInAddress) ? DefaultAddress : StandInAddress;
            port = StandInPort > 0 && StandInPort <= 65535 ? StandInPort : DefaultPort;
            return;
        }
        host = address;
        port = settings.ServerPort > 0 && settings.ServerPort <= 65535 ? settings.ServerPort : DefaultPort;
    }

    /// <summary>
    /// The stub always connects over a single TCP socket, whatever protocol the settings name,
    /// while the Photon client uses UDP unless told otherwise.
    /// </summary>
    private void Open(Session session)
    {
        TcpClient tcp = new TcpClient();
        try
        {
            IAsyncResult pending = tcp.BeginConnect(session.Host, session.Port, null, null);
            if (!pending.AsyncWaitHandle.WaitOne(session.TimeoutMs))
            {
                throw new TimeoutException("no answer from " + session.Host + ":" + session.Port);
            }
            tcp.EndConnect(pending);
        }
        catch (Exception)
        {
            tcp.Close();
            Fail(session, DisconnectCause.ExceptionOnConnect);
            return;
        }

        RelayLink link = new RelayLink(tcp);
        link.FrameReceived = payload => OnFrame(session, payload);
        link.Closed = error => Fail(session, !session.Welcomed ? DisconnectCause.ExceptionOnConnect
            : error == null ? DisconnectCause.DisconnectByServerLogic : DisconnectCause.InternalReceiveException);
        lock (sync)
        {
            if (session.Ended)
            {
                tcp.Close();
                return;
            }
            session.Link = link;
        }
        link.Start("relay client");
        link.Send(RelayWire.Frame(RelayWire.Hello, w =>
        {
            w.Write(RelayWire.Magic);
            w.Write(RelayWire.Protocol);
            w.Write(session.GameVersion);
        }));
    }

    /// <summary>Ends the session (if it is still on) and reports why: connect failed before the relay answered, connection lost after.</summary>
    private void Fail(Session session, DisconnectCause cause)
    {
        lock (sync)
        {
            if (session.Ended)
            {
                return;
            }
            End(session);
            if (current == session)
            {
                current = null;
            }
            if (session.Welcomed)
            {
                session.Peer.ReportConnectionLost(cause);
            }
            else
            {
                session.Peer.ReportConnectFailed(cause);
            }
        }
    }

    /// <summary>Marks the session ended; its link closes once what is queued is sent.</summary>
    private static void End(Session session)
    {
        session.Ended = true;
        if (session.Link != null)
        {
            session.Link.CloseAfterSending();
        }
    }

    private bool Send(byte[] frame)
    {
        lock (sync)
        {
            Session session = current;
            if (session == null || !session.Welcomed || session.Ended || session.Link == null)
            {
                return false;
            }
            session.Link.Send(frame);
            return true;
        }
    }

    private string NickName()
    {
        NetworkingPeer p = peer;
        return p == null || p.LocalPlayer.NickName == null ? string.Empty : p.LocalPlayer.NickName;
    }

    /// <summary>Reports what the relay sent. Runs under the lock, so nothing is reported after the session ended.</summary>
    private void OnFrame(Session session, byte[] payload)
    {
        try
        {
            lock (sync)
            {
                if (session.Ended)
                {
                    return;
                }
                BinaryReader reader = new BinaryReader(new MemoryStream(payload));
                NetworkingPeer to = session.Peer;
                switch (reader.ReadByte())
                {
                    case RelayWire.Welcome:
                        session.Welcomed = true;
                        to.ReportConnectedToMaster();
                        break;
                    case RelayWire.JoinedLobby:
                        to.ReportJoinedLobby();
                        break;
                    case RelayWire.LeftLobby:
                        to.ReportLeftLobby();
                        break;
                    case RelayWire.RoomList:
                        to.ReportRoomList(ReadRoomList(reader));
                        break;
                    case RelayWire.JoinedRoom:
                        ReportJoinedRoom(to, reader);
                        break;
                    case RelayWire.JoinFailed:
                    {
                        bool creating = reader.ReadBoolean();
                        short returnCode = reader.ReadInt16();
                        to.ReportJoinRoomFailed(returnCode, reader.ReadString(), creating);
                        break;
                    }
                    case RelayWire.LeftRoom:
                        to.ReportLeftRoom();
                        break;
                    case RelayWire.PlayerJoined:
                    {
                        int actorId = reader.ReadInt32();
                        to.ReportPlayerConnected(actorId, reader.ReadString());
                        break;
                    }
                    case RelayWire.PlayerLeft:
                        to.ReportPlayerDisconnected(reader.ReadInt32());
                        break;
                    case RelayWire.MasterSwitched:
                        to.ReportMasterClientSwitched(reader.ReadInt32());
                        break;
                    case RelayWire.Event:
                        ReportEvent(to, reader);
                        break;
                    default:
                        throw new InvalidDataException("unknown answer " + payload[0]);
                }
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError("Relay connection: bad data from the relay: " + e.Message);
            Fail(session, DisconnectCause.InternalReceiveException);
        }
    }

    private static RoomInfo[] ReadRoomList(BinaryReader reader)
    {
        int count = reader.ReadInt32();
        RoomInfo[] rooms = new RoomInfo[count];
        for (int i = 0; i < count; i++)
        {
            string name = reader.ReadString();
            int playerCount = reader.ReadInt32();
            byte maxPlayers = reader.ReadByte();
            bool isOpen = reader.ReadBoolean();
            bool isVisible = reader.ReadBoolean();
            rooms[i] = new RoomInfo(name, playerCount, maxPlayers, isOpen, isVisible);
        }
        return rooms;
    }

    private static void ReportJoinedRoom(NetworkingPeer to, BinaryReader reader)
    {
        bool created = reader.ReadBoolean();
        string name = reader.ReadString();
        RoomOptions options = new RoomOptions();
        options.MaxPlayers = reader.ReadByte();
        options.IsOpen = reader.ReadBoolean();
        options.IsVisible = reader.ReadBoolean();
        int localId = reader.ReadInt32();
        int masterId = reader.ReadInt32();
        int count = reader.ReadInt32();
        Dictionary<int, string> players = new Dictionary<int, string>();
        for (int i = 0; i < count; i++)
        {
            int actorId = reader.ReadInt32();
            players[actorId] = reader.ReadString();
        }
        to.ReportJoinedRoom(name, options, localId, masterId, players, created);
    }

    private static void ReportEvent(NetworkingPeer to, BinaryReader reader)
    {
        byte eventCode = reader.ReadByte();
        int senderId = reader.ReadInt32();
        byte[] content = reader.ReadBytes(reader.ReadInt32());
        object decoded;
        try
        {
            decoded = RelayContent.Decode(content);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError("Relay connection: event " + eventCode + " from actor " + senderId + " dropped: " + e.Message);
            return;
        }
        to.ReportEvent(eventCode, decoded, senderId);
    }

    #endregion

    /// <summary>One connection attempt and, once the relay welcomed it, the connection.</summary>
    private sealed class Session
    {
        public Session(NetworkingPeer peer, string host, int port, string gameVersion, int timeoutMs)
        {
            Peer = peer;
            Host = host;
            Port = port;
            GameVersion = gameVersion;
            TimeoutMs = timeoutMs;
            Clock = System.Diagnostics.Stopwatch.StartNew();
        }

        public readonly NetworkingPeer Peer;
        public readonly string Host;
        public readonly int Port;
        public readonly string GameVersion;
        public readonly int TimeoutMs;
        public readonly System.Diagnostics.Stopwatch Clock;
        public RelayLink Link;
        public bool Welcomed;
        public bool Ended;
    }
}

/// <summary>
/// The encoding of event contents: a tag byte, then the value (BinaryWriter's encoding; strings
/// with its length prefix, arrays and tables with an Int32 count).
/// </summary>
internal static class RelayContent
{
    private const byte TagNull = 0;
    private const byte TagBool = 1;
    private const byte TagByte = 2;
    private const byte TagShort = 3;
    private const byte TagInt = 4;
    private const byte TagLong = 5;
    private const byte TagFloat = 6;
    private const byte TagDouble = 7;
    private const byte TagString = 8;
    private const byte TagBytes = 9;
    private const byte TagInts = 10;
    private const byte TagObjects = 11;
    private const byte TagHashtable = 12;
    private const int MaxDepth = 32;

    /// <summary>Throws NotSupportedException for a type it cannot carry.</summary>
    public static byte[] Encode(object content)
    {
        MemoryStream stream = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(stream);
        Write(writer, content, 0);
        writer.Flush();
        return stream.ToArray();
    }

    public static object Decode(byte[] data)
    {
        MemoryStream stream = new MemoryStream(data);
        object value = Read(new BinaryReader(stream), 0);
        if (stream.Position != stream.Length)
        {
            throw new InvalidDataException("trailing bytes after the content");
        }
        return value;
    }

    private static void Write(BinaryWriter w, object value, int depth)
    {
        if (depth > MaxDepth)
        {
            throw new NotSupportedException("the event content is nested too deep");
        }
        switch (value)
        {
            case null:
                w.Write(TagNull);
                break;
            case bool b:
                w.Write(TagBool);
                w.Write(b);
                break;
            case byte b:
                w.Write(TagByte);
                w.Write(b);
                break;
            case short s:
                w.Write(TagShort);
                w.Write(s);
                break;
            case int i:
                w.Write(TagInt);
                w.Write(i);
                break;
            case long l:
                w.Write(TagLong);
                w.Write(l);
                break;
            case float f:
                w.Write(TagFloat);
                w.Write(f);
                break;
            case double d:
                w.Write(TagDouble);
                w.Write(d);
                break;
            case string s:
                w.Write(TagString);
                w.Write(s);
                break;
            case byte[] bytes:
                w.Write(TagBytes);
                w.Write(bytes.Length);
                w.Write(bytes);
                break;
            case int[] ints:
                w.Write(TagInts);
                w.Write(ints.Length);
                foreach (int i in ints)
                {
                    w.Write(i);
                }
                break;
            case object[] objects:
                w.Write(TagObjects);
                w.Write(objects.Length);
                foreach (object o in objects)
                {
                    Write(w, o, depth + 1);
                }
                break;
            case Hashtable table:
                w.Write(TagHashtable);
                w.Write(table.Count);
                foreach (KeyValuePair<object, object> pair in table)
                {
                    Write(w, pair.Key, depth + 1);
                    Write(w, pair.Value, depth + 1);
                }
                break;
            default:
                throw new NotSupportedException("an event content of type " + value.GetType() + " cannot be sent");
        }
    }

    private static object Read(BinaryReader r, int depth)
    {
        if (depth > MaxDepth)
        {
            throw new InvalidDataException("the event content is nested too deep");
        }
        byte tag = r.ReadByte();
        switch (tag)
        {
            case TagNull: return null;
            case TagBool: return r.ReadBoolean();
            case TagByte: return r.ReadByte();
            case TagShort: return r.ReadInt16();
            case TagInt: return r.ReadInt32();
            case TagLong: return r.ReadInt64();
            case TagFloat: return r.ReadSingle();
            case TagDouble: return r.ReadDouble();
            case TagString: return r.ReadString();
            case TagBytes:
            {
                int length = ReadCount(r);
                byte[] bytes = r.ReadBytes(length);
                if (bytes.Length != length)
                {
                    throw new EndOfStreamException("the content ends inside a byte[]");
                }
                return bytes;
            }
            case TagInts:
            {
                int[] ints = new int[ReadCount(r)];
                for (int i = 0; i < ints.Length; i++)
                {
                    ints[i] = r.ReadInt32();
                }
                return ints;
            }
            case TagObjects:
            {
                object[] objects = new object[ReadCount(r)];
                for (int i = 0; i < objects.Length; i++)
                {
                    objects[i] = Read(r, depth + 1);
                }
                return objects;
            }
            case TagHashtable:
            {
                int count = ReadCount(r);
                Hashtable table = new Hashtable();
                for (int i = 0; i < count; i++)
                {
                    object key = Read(r, depth + 1);
                    if (key == null)
                    {
                        throw new InvalidDataException("a null key in a Hashtable");
                    }
                    table[key] = Read(r, depth + 1);
                }
                return table;
            }
            default:
                throw new InvalidDataException("unknown content tag " + tag);
        }
    }

    private static int ReadCount(BinaryReader r)
    {
        int count = r.ReadInt32();
        if (count < 0 || count > r.BaseStream.Length - r.BaseStream.Position)
        {
            throw new InvalidDataException("bad count " + count);
        }
        return count;
    }
}
