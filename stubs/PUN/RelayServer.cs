// Stands in for the Photon cloud (its master and game servers): a small relay on this machine that RelayTransport clients reach over TCP, with rooms, players, a master client and events.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// The relay: a TCP server on 127.0.0.1 that game programs reach through
/// <see cref="RelayTransport"/>. It keeps the rooms of each game version (created and joined by
/// name, with a player limit), lists the visible ones to clients in the lobby, numbers the players
/// of a room from 1 (ids are not reused), makes the creator the master client and, when the master
/// leaves, the player with the lowest id. It forwards RaiseEvent to the target actors, or to the
/// receiver group (All, Others, MasterClient), without reading the content. The master can drop a
/// player of its room (CloseConnection): the relay closes that player's connection. An empty room
/// is removed at once.
///
/// <c>RelayServer.Run(port)</c> serves until the process is stopped (Ctrl+C stops it cleanly);
/// <c>RelayServer.Start(port)</c> serves on background threads until <see cref="Stop"/> (port 0
/// picks a free port, see <see cref="Port"/>).
/// </summary>
public sealed class RelayServer : IDisposable
{
    private readonly object sync = new object();
    private readonly TcpListener listener;
    private readonly List<Peer> peers = new List<Peer>();
    private readonly Dictionary<string, RelayRoom> rooms = new Dictionary<string, RelayRoom>();
    private readonly ManualResetEvent stopped = new ManualResetEvent(false);
    private readonly TextWriter log;
    private bool stopping;

    private RelayServer(int port, TextWriter log)
    {
        this.log = log;
        listener = new TcpListener(IPAddress.Loopback, port);
    }

    /// <summary>The port the relay listens on (the one chosen when started with port 0).</summary>
    public int Port
    {
        get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
    }

    /// <summary>Serves on 127.0.0.1:port and blocks until the relay is stopped (Ctrl+C). Logs to the console.</summary>
    public static void Run(int port)
    {
        RelayServer server = Start(port, Console.Out);
        // Not removed afterwards: under Mono, removing it from inside its own call hangs. Once the
        // relay is stopped it lets Ctrl+C end the program as usual.
        Console.CancelKeyPress += (sender, e) =>
        {
            if (server.Stop())
            {
                e.Cancel = true;
            }
        };
        server.WaitForStop();
    }

    /// <summary>Starts serving on 127.0.0.1:port (0: any free port) on background threads; log may be null.</summary>
    public static RelayServer Start(int port, TextWriter log = null)
    {
        RelayServer server = new RelayServer(port, log);
        server.listener.Start();
        Thread accept = new Thread(server.AcceptLoop);
        accept.IsBackground = true;
        accept.Name = "relay accept";
        accept.Start();
        server.Log("relay listening on 127.0.0.1:" + server.Port);
        return server;
    }

    /// <summary>Blocks until <see cref="Stop"/> is called.</summary>
    public void WaitForStop()
    {
        stopped.WaitOne();
    }

    /// <summary>Stops listening and closes every connection (the clients see their connection lost); false if it was stopped already.</summary>
    public bool Stop()
    {
        Peer[] all;
        lock (sync)
        {
            if (stopping)
            {
                return false;
            }
            stopping = true;
            all = peers.ToArray();
            peers.Clear();
            rooms.Clear();
        }
        listener.Stop();
        foreach (Peer peer in all)
        {
            peer.Link.Close();
        }
        Log("relay stopped");
        stopped.Set();
        return true;
    }

    public void Dispose()
    {
        Stop();
    }

    private void Log(string line)
    {
        TextWriter writer = log;
        if (writer == null)
        {
            return;
        }
        lock (writer)
        {
            writer.WriteLine(line);
            writer.Flush();
        }
    }

    private void AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = listener.AcceptTcpClient();
            }
            catch (Exception)
            {
                // The listener was stopped.
                return;
            }
            Peer peer = new Peer(new RelayLink(client));
            lock (sync)
            {
                if (stopping)
                {
                    client.Close();
                    return;
                }
                peers.Add(peer);
            }
            peer.Link.FrameReceived = payload => OnFrame(peer, payload);
            peer.Link.Closed = error => OnClosed(peer);
            peer.Link.Start("relay peer");
        }
    }

    #region Requests

    private void OnFrame(Peer peer, byte[] payload)
    {
        lock (sync)
        {
            if (stopping)
            {
                return;
            }
            try
            {
                BinaryReader reader = new BinaryReader(new MemoryStream(payload));
                byte op = reader.ReadByte();
                if (peer.GameVersion == null && op != RelayWire.Hello)
                {
                    peer.Link.Close();
                    return;
                }
                switch (op)
                {
                    case RelayWire.Hello: OnHello(peer, reader); break;
                    case RelayWire.JoinLobby: OnJoinLobby(peer); break;
                    case RelayWire.LeaveLobby: OnLeaveLobby(peer); break;
                    case RelayWire.CreateRoom: OnCreateRoom(peer, reader); break;
                    case RelayWire.JoinRoom: OnJoinRoom(peer, reader); break;
                    case RelayWire.LeaveRoom: OnLeaveRoom(peer); break;
                    case RelayWire.RaiseEvent: OnRaiseEvent(peer, reader); break;
                    case RelayWire.CloseConnection: OnCloseConnection(peer, reader); break;
                    default: throw new InvalidDataException("unknown request " + op);
                }
            }
            catch (Exception e)
            {
                Log("relay: dropping a client after a bad request: " + e.Message);
                peer.Link.Close();
            }
        }
    }

    private void OnHello(Peer peer, BinaryReader reader)
    {
        string magic = reader.ReadString();
        int protocol = reader.ReadInt32();
        string gameVersion = reader.ReadString();
        if (magic != RelayWire.Magic || protocol != RelayWire.Protocol || peer.GameVersion != null)
        {
            throw new InvalidDataException("not a relay client");
        }
        peer.GameVersion = gameVersion;
        peer.Link.Send(RelayWire.Frame(RelayWire.Welcome, w => { }));
        Log("relay: client connected (game version '" + gameVersion + "')");
    }

    private void OnJoinLobby(Peer peer)
    {
        if (peer.Room != null)
        {
            return;
        }
        peer.InLobby = true;
        peer.Link.Send(RelayWire.Frame(RelayWire.JoinedLobby, w => { }));
        peer.Link.Send(RoomListFrame(peer.GameVersion));
    }

    private void OnLeaveLobby(Peer peer)
    {
        peer.InLobby = false;
        peer.Link.Send(RelayWire.Frame(RelayWire.LeftLobby, w => { }));
    }

    private void OnCreateRoom(Peer peer, BinaryReader reader)
    {
        string name = reader.ReadString();
        byte maxPlayers = reader.ReadByte();
        bool isOpen = reader.ReadBoolean();
        bool isVisible = reader.ReadBoolean();
        string nickName = reader.ReadString();
        if (peer.Room != null)
        {
            SendJoinFailed(peer, true, RelayWire.OperationNotAllowedInCurrentState, "Already in a room.");
            return;
        }
        if (string.IsNullOrEmpty(name))
        {
            name = Guid.NewGuid().ToString();
        }
        string key = RoomKey(peer.GameVersion, name);
        if (rooms.ContainsKey(key))
        {
            SendJoinFailed(peer, true, RelayWire.GameIdAlreadyExists, "A game with the specified id already exist.");
            return;
        }
        RelayRoom room = new RelayRoom(peer.GameVersion, name, maxPlayers, isOpen, isVisible);
        rooms[key] = room;
        Enter(peer, room, nickName, true);
        Log("relay: room '" + name + "' created by '" + nickName + "'");
    }

    private void OnJoinRoom(Peer peer, BinaryReader reader)
    {
        string name = reader.ReadString();
        string nickName = reader.ReadString();
        if (peer.Room != null)
        {
            SendJoinFailed(peer, false, RelayWire.OperationNotAllowedInCurrentState, "Already in a room.");
            return;
        }
        RelayRoom room;
        if (!rooms.TryGetValue(RoomKey(peer.GameVersion, name), out room))
        {
            SendJoinFailed(peer, false, RelayWire.GameDoesNotExist, "Game does not exist");
            return;
        }
        if (!room.IsOpen)
        {
            SendJoinFailed(peer, false, RelayWire.GameClosed, "Game closed");
            return;
        }
        if (room.MaxPlayers > 0 && room.Actors.Count >= room.MaxPlayers)
        {
            SendJoinFailed(peer, false, RelayWire.GameFull, "Game full");
            return;
        }
        Enter(peer, room, nickName, false);
        Log("relay: '" + nickName + "' joined room '" + name + "' as actor " + peer.ActorId);
    }

    /// <summary>Puts the peer in the room as its next actor (the master when it is the first) and tells everyone.</summary>
    private void Enter(Peer peer, RelayRoom room, string nickName, bool created)
    {
        peer.InLobby = false;
        peer.Room = room;
        peer.NickName = nickName;
        peer.ActorId = room.NextActorId++;
        if (room.Actors.Count == 0)
        {
            room.MasterId = peer.ActorId;
        }
        foreach (Peer other in room.Actors.Values)
        {
            other.Link.Send(RelayWire.Frame(RelayWire.PlayerJoined, w =>
            {
                w.Write(peer.ActorId);
                w.Write(nickName);
            }));
        }
        room.Actors[peer.ActorId] = peer;

        peer.Link.Send(RelayWire.Frame(RelayWire.JoinedRoom, w =>
        {
            w.Write(created);
            w.Write(room.Name);
            w.Write(room.MaxPlayers);
            w.Write(room.IsOpen);
            w.Write(room.IsVisible);
            w.Write(peer.ActorId);
            w.Write(room.MasterId);
            w.Write(room.Actors.Count);
            foreach (Peer member in room.Actors.Values)
            {
                w.Write(member.ActorId);
                w.Write(member.NickName);
            }
        }));
        SendRoomLists(room.GameVersion);
    }

    private void OnLeaveRoom(Peer peer)
    {
        Leave(peer);
        peer.Link.Send(RelayWire.Frame(RelayWire.LeftRoom, w => { }));
    }

    /// <summary>Takes the peer out of its room: the others hear of it (and of a new master); an empty room goes.</summary>
    private void Leave(Peer peer)
    {
        RelayRoom room = peer.Room;
        if (room == null)
        {
            return;
        }
        int actorId = peer.ActorId;
        room.Actors.Remove(actorId);
        peer.Room = null;
        peer.ActorId = 0;
        Log("relay: actor " + actorId + " left room '" + room.Name + "'");
        if (room.Actors.Count == 0)
        {
            rooms.Remove(RoomKey(room.GameVersion, room.Name));
            Log("relay: room '" + room.Name + "' removed");
        }
        else
        {
            byte[] left = RelayWire.Frame(RelayWire.PlayerLeft, w => w.Write(actorId));
            foreach (Peer other in room.Actors.Values)
            {
                other.Link.Send(left);
            }
            if (room.MasterId == actorId)
            {
                int newMaster = int.MaxValue;
                foreach (int id in room.Actors.Keys)
                {
                    newMaster = Math.Min(newMaster, id);
                }
                room.MasterId = newMaster;
                byte[] switched = RelayWire.Frame(RelayWire.MasterSwitched, w => w.Write(newMaster));
                foreach (Peer other in room.Actors.Values)
                {
                    other.Link.Send(switched);
                }
            }
        }
        SendRoomLists(room.GameVersion);
    }

    private void OnRaiseEvent(Peer peer, BinaryReader reader)
    {
        byte eventCode = reader.ReadByte();
        ReceiverGroup group = (ReceiverGroup)reader.ReadByte();
        int targetCount = reader.ReadInt32();
        int[] targets = null;
        if (targetCount >= 0)
        {
            targets = new int[targetCount];
            for (int i = 0; i < targetCount; i++)
            {
                targets[i] = reader.ReadInt32();
            }
        }
        byte[] content = reader.ReadBytes(reader.ReadInt32());
        RelayRoom room = peer.Room;
        if (room == null)
        {
            return;
        }
        int sender = peer.ActorId;
        byte[] frame = RelayWire.Frame(RelayWire.Event, w =>
        {
            w.Write(eventCode);
            w.Write(sender);
            w.Write(content.Length);
            w.Write(content);
        });
        foreach (Peer member in room.Actors.Values)
        {
            bool receives;
            if (targets != null)
            {
                receives = Array.IndexOf(targets, member.ActorId) >= 0;
            }
            else if (group == ReceiverGroup.All)
            {
                receives = true;
            }
            else if (group == ReceiverGroup.MasterClient)
            {
                receives = member.ActorId == room.MasterId;
            }
            else
            {
                receives = member.ActorId != sender;
            }
            if (receives)
            {
                member.Link.Send(frame);
            }
        }
    }

    private void OnCloseConnection(Peer peer, BinaryReader reader)
    {
        int actorId = reader.ReadInt32();
        RelayRoom room = peer.Room;
        Peer target;
        if (room == null || room.MasterId != peer.ActorId || actorId == peer.ActorId || !room.Actors.TryGetValue(actorId, out target))
        {
            return;
        }
        Log("relay: the master of room '" + room.Name + "' drops actor " + actorId);
        Leave(target);
        peers.Remove(target);
        target.Link.CloseAfterSending();
    }

    private void OnClosed(Peer peer)
    {
        lock (sync)
        {
            if (stopping)
            {
                return;
            }
            Leave(peer);
            if (peers.Remove(peer))
            {
                Log("relay: client disconnected");
            }
        }
    }

    #endregion

    #region Answers

    private static void SendJoinFailed(Peer peer, bool creating, short returnCode, string message)
    {
        peer.Link.Send(RelayWire.Frame(RelayWire.JoinFailed, w =>
        {
            w.Write(creating);
            w.Write(returnCode);
            w.Write(message);
        }));
    }

    /// <summary>Sends the room list of that game version to each of its clients in the lobby.</summary>
    private void SendRoomLists(string gameVersion)
    {
        byte[] frame = null;
        foreach (Peer peer in peers)
        {
            if (peer.InLobby && peer.GameVersion == gameVersion)
            {
                if (frame == null)
                {
                    frame = RoomListFrame(gameVersion);
                }
                peer.Link.Send(frame);
            }
        }
    }

    private byte[] RoomListFrame(string gameVersion)
    {
        List<RelayRoom> listed = new List<RelayRoom>();
        foreach (RelayRoom room in rooms.Values)
        {
            if (room.GameVersion == gameVersion && room.IsVisible)
            {
                listed.Add(room);
            }
        }
        return RelayWire.Frame(RelayWire.RoomList, w =>
        {
            w.Write(listed.Count);
            foreach (RelayRoom room in listed)
            {
                w.Write(room.Name);
                w.Write(room.Actors.Count);
                w.Write(room.MaxPlayers);
                w.Write(room.IsOpen);
                w.Write(room.IsVisible);
            }
        });
    }

    private static string RoomKey(string gameVersion, string name)
    {
        return gameVersion + "\n" + name;
    }

    #endregion

    /// <summary>A connected client.</summary>
    private sealed class Peer
    {
        public Peer(RelayLink link)
        {
            Link = link;
        }

        public readonly RelayLink Link;
        /// <summary>Null until the client said hello.</summary>
        public string GameVersion;
        public bool InLobby;
        public RelayRoom Room;
        public int ActorId;
        public string NickName = string.Empty;
    }

    private sealed class RelayRoom
    {
        public RelayRoom(string gameVersion, string name, byte maxPlayers, bool isOpen, bool isVisible)
        {
            GameVersion = gameVersion;
            Name = name;
            MaxPlayers = maxPlayers;
            IsOpen = isOpen;
            IsVisible = isVisible;
        }

        public readonly string GameVersion;
        public readonly string Name;
        public readonly byte MaxPlayers;
        public readonly bool IsOpen;
        public readonly bool IsVisible;
        public readonly SortedDictionary<int, Peer> Actors = new SortedDictionary<int, Peer>();
        public int NextActorId = 1;
        public int MasterId;
    }
}

/// <summary>
/// The relay's wire: each frame is an Int32 length (little-endian) and that many bytes, whose
/// first byte is the operation; the rest is written with BinaryWriter (strings with its length
/// prefix, UTF-8).
/// </summary>
internal static class RelayWire
{
    public const string Magic = "PUN-RELAY";
    public const int Protocol = 1;
    public const int MaxFrame = 64 * 1024 * 1024;

    // Client to relay.
    /// <summary>string magic, int protocol, string gameVersion; answered with Welcome.</summary>
    public const byte Hello = 1;
    public const byte JoinLobby = 2;
    public const byte LeaveLobby = 3;
    /// <summary>string name, byte maxPlayers, bool isOpen, bool isVisible, string nickName.</summary>
    public const byte CreateRoom = 4;
    /// <summary>string name, string nickName.</summary>
    public const byte JoinRoom = 5;
    public const byte LeaveRoom = 6;
    /// <summary>byte code, byte receiverGroup, int targetCount (-1: none) and the ids, int length and the content.</summary>
    public const byte RaiseEvent = 7;
    /// <summary>int actorId.</summary>
    public const byte CloseConnection = 8;

    // Relay to client.
    public const byte Welcome = 101;
    public const byte JoinedLobby = 102;
    public const byte LeftLobby = 103;
    /// <summary>int count, then per room: string name, int playerCount, byte maxPlayers, bool isOpen, bool isVisible.</summary>
    public const byte RoomList = 104;
    /// <summary>bool created, string name, byte maxPlayers, bool isOpen, bool isVisible, int localId, int masterId, int count, then (int id, string nickName) per player.</summary>
    public const byte JoinedRoom = 105;
    /// <summary>bool creating, short returnCode, string message.</summary>
    public const byte JoinFailed = 106;
    public const byte LeftRoom = 107;
    /// <summary>int id, string nickName.</summary>
    public const byte PlayerJoined = 108;
    /// <summary>int id.</summary>
    public const byte PlayerLeft = 109;
    /// <summary>int id.</summary>
    public const byte MasterSwitched = 110;
    /// <summary>byte code, int senderId, int length and the content.</summary>
    public const byte Event = 111;

    // Photon's return codes for failed joins.
    public const short OperationNotAllowedInCurrentState = -3;
    public const short GameIdAlreadyExists = 32766;
    public const short GameFull = 32765;
    public const short GameClosed = 32764;
    public const short GameDoesNotExist = 32758;

    /// <summary>The payload of a frame: the operation, then what body writes.</summary>
    public static byte[] Frame(byte op, Action<BinaryWriter> body)
    {
        MemoryStream stream = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(stream);
        writer.Write(op);
        body(writer);
        writer.Flush();
        return stream.ToArray();
    }
}

/// <summary>
/// One TCP connection carrying frames: a reader thread hands each payload to
/// <see cref="FrameReceived"/>, a writer thread sends what <see cref="Send"/> queued, so no
/// caller waits on the socket. <see cref="Closed"/> is called once, on the reader thread, when the
/// connection ends for any reason (its argument: the error, or null when either side closed it).
/// </summary>
internal sealed class RelayLink
{
    private static readonly byte[] CloseMarker = new byte[0];

    private readonly TcpClient client;
    private readonly NetworkStream stream;
    private readonly BlockingCollection<byte[]> outgoing = new BlockingCollection<byte[]>();
    private const int LingerMs = 5000;
    private int closed;
    private Timer lingerTimer;

    public RelayLink(TcpClient client)
    {
        this.client = client;
        client.NoDelay = true;
        stream = client.GetStream();
    }

    public Action<byte[]> FrameReceived;
    public Action<Exception> Closed;

    public void Start(string name)
    {
        Thread reader = new Thread(ReadLoop);
        reader.IsBackground = true;
        reader.Name = name + " reader";
        Thread writer = new Thread(WriteLoop);
        writer.IsBackground = true;
        writer.Name = name + " writer";
        reader.Start();
        writer.Start();
    }

    /// <summary>Queues a frame (dropped once the link is closing).</summary>
    public void Send(byte[] payload)
    {
        try
        {
            outgoing.Add(payload);
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>Closes the connection once the frames queued so far are sent (and the other side closed, or 5 s passed).</summary>
    public void CloseAfterSending()
    {
        try
        {
            outgoing.Add(CloseMarker);
            outgoing.CompleteAdding();
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>Closes the connection now; queued frames are dropped.</summary>
    public void Close()
    {
        if (Interlocked.Exchange(ref closed, 1) != 0)
        {
            return;
        }
        try
        {
            outgoing.CompleteAdding();
        }
        catch (ObjectDisposedException)
        {
        }
        try
        {
            // Wakes the reader blocked in Read.
            client.Client.Shutdown(SocketShutdown.Both);
        }
        catch (Exception)
        {
        }
        client.Close();
        Timer timer = lingerTimer;
        if (timer != null)
        {
            timer.Dispose();
        }
    }

    private void WriteLoop()
    {
        try
        {
            foreach (byte[] payload in outgoing.GetConsumingEnumerable())
            {
                if (ReferenceEquals(payload, CloseMarker))
                {
                    // A graceful close: the other side reads to the end, then closes, which ends
                    // the reader here; a side that does not close is cut off after a while.
                    client.Client.Shutdown(SocketShutdown.Send);
                    lingerTimer = new Timer(state => Close(), null, LingerMs, Timeout.Infinite);
                    return;
                }
                byte[] length = BitConverter.GetBytes(payload.Length);
                if (!BitConverter.IsLittleEndian)
                {
                    Array.Reverse(length);
                }
                stream.Write(length, 0, 4);
                stream.Write(payload, 0, payload.Length);
            }
        }
        catch (Exception)
        {
            // The reader sees the broken connection and reports it.
        }
        Close();
    }

    private void ReadLoop()
    {
        Exception error = null;
        try
        {
            byte[] header = new byte[4];
            while (ReadFully(header))
            {
                int length = header[0] | header[1] << 8 | header[2] << 16 | header[3] << 24;
                if (length < 1 || length > RelayWire.MaxFrame)
                {
                    throw new InvalidDataException("bad frame length " + length);
                }
                byte[] payload = new byte[length];
                if (!ReadFully(payload))
                {
                    throw new EndOfStreamException("connection closed inside a frame");
                }
                Action<byte[]> received = FrameReceived;
                if (received != null)
                {
                    received(payload);
                }
            }
        }
        catch (Exception e)
        {
            error = e;
        }
        bool wasOpen = Volatile.Read(ref closed) == 0;
        Close();
        Action<Exception> onClosed = Closed;
        if (onClosed != null)
        {
            onClosed(wasOpen ? error : null);
        }
    }

    /// <summary>Fills the buffer; false at the end of the stream before the first byte.</summary>
    private bool ReadFully(byte[] buffer)
    {
        int done = 0;
        while (done < buffer.Length)
        {
            int read = stream.Read(buffer, done, buffer.Length - done);
            if (read <= 0)
            {
                if (done == 0)
                {
                    return false;
                }
                throw new EndOfStreamException("connection closed inside a frame");
            }
            done += read;
        }
        return true;
    }
}
