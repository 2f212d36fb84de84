/*
 * Runs a lobby and relay server. A listener thread accepts TCP clients into the first free slot of
 * fixed per-connection arrays, and each slot gets its own reader thread and buffers. Readers split
 * incoming bytes into zero-terminated messages. Holding a lock on _players, they dispatch them to
 * handlers that register a player under a game, create and join sessions, and relay data between
 * session members. When a stream ends, the player leaves its session, the other members are told,
 * a new host is picked if needed, and empty sessions and games are removed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;

using Classic;

namespace Play
{
  public class PlayServer
  {
    /// <summary>
    /// Bounds simultaneous connections; a connection's network id is its index in each array below.
    /// </summary>
    private const int MaxPlayer = 256;

    private Thread _listen;
    private TcpListener _listener;
    private IPAddress _addr;
    private int _port;

    /// <summary>
    /// Handlers build outgoing messages in the sending connection's own send buffer, and Send
    /// writes that buffer to the target's stream.
    /// </summary>
    private byte[][] _recv_buffer;
    private byte[][] _send_buffer;
    private PlayerServer[] _players;
    private NetworkStream[] _stream;
    private int[] _stream_idx;
    private Thread[] _reader;

    /// <summary>
    /// Source of session ids; it is reset to 0 only when no games remain.
    /// </summary>
    private int _next_session;
    private int _buf_size;

    private Action<string> _report;

    private void Report(string message)
    {
      if(_report != null)
        _report(message);
    }

    /// <summary>
    /// A failed write is reported, and idx is still returned.
    /// </summary>
    private int Send(int player, int network_id, int idx)
    {
      try
      {
        _stream[player].Write(_send_buffer[network_id], 0, idx);
      }
      catch
      {
        Report("Broken stream");
      }
      return idx;
    }

    private void Listen()
    {
      _addr = Misc.HostIPAddress(null);
      if(_addr == null)
      {
        Report("No network connection!");
        return;
      }
      Report("Local IP address: " + _addr);

      try
      {
        _listener = new TcpListener(_addr, _port);
        _listener.Start();
        // On Windows, accept is polled with Pending every 30 ms; elsewhere AcceptTcpClient blocks.
        if(Environment.OSVersion.Platform == PlatformID.Win32NT)
          ListenNonblocking(_listener);
        else
          ListenBlocking(_listener);
      }
      catch
      {
        Report("Multiple listeners on same port");
      }
   }

    private void ListenNonblocking(TcpListener listener)
    {
      while(true)
      {
        if(listener.Pending() == true)
        {
          TcpClient client = listener.AcceptTcpClient();
          lock(_players)
          {
            // The first null entry of _players is the free slot. AddStream fills it with a
            // placeholder, so the next accept sees it as taken; the lock keeps readers from
            // changing _players meanwhile.
            int network_id = Array.IndexOf(_players, null);
            Report("Connection " + network_id);
            AddStream(network_id, client.GetStream());
          }
        }
        Thread.Sleep(30);
      }
    }

    private void ListenBlocking(TcpListener listener)
    {
      while(true)
      {
        TcpClient client = listener.AcceptTcpClient();
        lock(_players)
        {
          int network_id = Array.IndexOf(_players, null);
          Report("Connection: " + network_id);
          AddStream(network_id, client.GetStream());
        }
      }
    }

    /// <summary>
    /// Finds the session in the player's game whose members include this network id; returns null
    /// before the player has named a game.
    /// </summary>
    private SessionServer SessionOf(int network_id)
    {
      GameServer game = _players[network_id].Game;
      if(game == null)
        return null;

      foreach(SessionServer s in game.Sessions)
        if(s.IsPlayer(network_id) == true)
          return s;

      return null;
    }

    private SessionServer SessionOf(GameServer game, int session_id)
    {
      foreach(SessionServer s in game.Sessions)
        if(s.Id == session_id)
          return s;
      return null;
    }

    private List<GameServer> _games = new List<GameServer>();

    private GameServer GameOf(string name)
    {
      foreach(GameServer g in _games)
        if(g.Name == name)
          return g;

      GameServer created = new GameServer(name);
      _games.Add(created);
      return created;
    }

    /// <summary>
    /// Relays DATA. The first field is the target network id, and the rest up to the zero is copied
    /// after a new type byte. Target -1 sends to every other member of the sender's session; any
    /// other id reaches only that member. Example: DATA "3 hi" is sent on as DATA "hi" to network
    /// id 3.
    /// </summary>
    private string ProcessData(int network_id, byte[] buffer, int idx)
    {
      SessionServer session = SessionOf(network_id);
      if(session == null)
        return "Missing Data Session";

      int jdx = idx + 1;
      int id = Util.ToInt(buffer, ref jdx);

      int kdx = 0;
      _send_buffer[network_id][kdx++] = (byte)PlayMessage.DATA;
      while(buffer[jdx] != 0)
        _send_buffer[network_id][kdx++] = buffer[jdx++];
      _send_buffer[network_id][kdx++] = 0;

      foreach(int other_id in session.Players)
        if(other_id == id || (id == -1 && other_id != network_id))
          if(Send(other_id, network_id, kdx) == -1)
            return "Send Failure";

      return "Data";
    }

    /// <summary>
    /// Handles PLAYERNAME (game, player). It replaces the placeholder with a record whose id is the
    /// network id, then replies SESSIONS with that id and each session's id and name, ended by a
    /// zero byte.
    /// </summary>
    private string ProcessPlayer(int network_id, byte[] buffer, int idx)
    {
      int jdx = idx + 1;
      string game = Util.ToString(buffer, ref jdx);
      GameServer g = GameOf(game);
      string player = Util.ToString(buffer, ref jdx);
      PlayerServer p = new PlayerServer(network_id, player, g);
      _players[network_id] = p;

      int kdx = 0;
      _send_buffer[network_id][kdx++] = (byte)PlayMessage.SESSIONS;
      Util.FromInt(_send_buffer[network_id], network_id, ref kdx);
      foreach(SessionServer s in g.Sessions)
      {
        Util.FromInt(_send_buffer[network_id], s.Id, ref kdx);
        Util.FromString(_send_buffer[network_id], s.Name, ref kdx);
      }
      _send_buffer[network_id][kdx++] = 0;
      Send(network_id, network_id, kdx);

      return "New Player: " + player;
    }

    private string ProcessHost(int network_id, byte[] buffer, int idx)
    {
      GameServer g = _players[network_id].Game;
      if(g == null)
        return "Missing Host Game";

      int jdx = idx + 1;
      string name = Util.ToString(buffer, ref jdx);

      // The host becomes the session's first member; the client gets no reply.
      SessionServer created = new SessionServer(_next_session++, name, network_id);
      g.Sessions.Add(created);

      return "Host Session: " + name;
    }

    /// <summary>
    /// Adds the sender to the session and sends NEWPLAYER with its id and name to every other
    /// member; the joiner gets no reply.
    /// </summary>
    private string ProcessJoin(int network_id, byte[] buffer, int idx)
    {
      GameServer g = _players[network_id].Game;
      if(g == null)
        return "Missing Join Game";

      int jdx = idx + 1;
      int session_id = Util.ToInt(buffer, ref jdx);

      SessionServer s = SessionOf(g, session_id);
      if(s == null)
        return "Missing Join Session";

      int id = _players[network_id].PlayerId;
      string name = _players[network_id].Name;
      int kdx = 0;
      _send_buffer[network_id][kdx++] = (byte)PlayMessage.NEWPLAYER;
      Util.FromInt(_send_buffer[network_id], id, ref kdx);
      Util.FromString(_send_buffer[network_id], name, ref kdx);
      _send_buffer[network_id][kdx++] = 0;

      s.Players.Add(network_id);
      foreach(int player in s.Players)
        if(player != network_id)
          Send(player, network_id, kdx);

      return "Join Session: " + s.Name;
    }

    private void DeletePlayer(SessionServer session, int network_id)
    {
      for(int j = 0; j < session.Players.Count; ++j)
        if(session.Players[j] == network_id)
        {
          Report("Removing player: " + network_id);
          session.Players.RemoveAt(j);
          break;
        }
    }

    /// <summary>
    /// Removes empty sessions from each game, then removes games left with no sessions. The index
    /// advances only when nothing was removed, because RemoveAt shifts later entries down.
    /// </summary>
    private void CleanUp()
    {
      int cnt = 0;
      while(cnt < _games.Count)
      {
        GameServer g = _games[cnt];
        CleanUp(g);

        if(g.Sessions.Count == 0)
        {
          Report("Removing game: " + cnt);
          _games.RemoveAt(cnt);
        }
        else
          cnt++;
      }
      if(_games.Count == 0)
        _next_session = 0;
    }

    private void CleanUp(GameServer game)
    {
      int cnt = 0;
      while(cnt < game.Sessions.Count)
      {
        SessionServer s = game.Sessions[cnt];
        if(s.Players.Count == 0)
        {
          Report("Deleting session: " + cnt);
          game.Sessions.RemoveAt(cnt);
        }
        else
          cnt++;
      }
    }

    /// <summary>
    /// One thread per connection, started with its network id. Bytes accumulate until a read ends
    /// on a zero byte; then each zero-terminated message is processed in order and the buffer
    /// restarts at 0. The status text Process returns is discarded.
    /// </summary>
    private void Reader(object obj)
    {
      int network_id = (int)obj;
      while(true)
      {
        byte[] buffer = _recv_buffer[network_id];

        int count = -1;
        try
        {
          count = _stream[network_id].Read(buffer, _stream_idx[network_id],
                                           buffer.Length - _stream_idx[network_id]);
        }
        catch
        {
        }
        if(count <= 0)
          break;

        _stream_idx[network_id] += count;
        if(buffer[_stream_idx[network_id]-1] == 0)
        {
          for(int j = 0; j < _stream_idx[network_id]; ++j)
          {
            // The lock serializes message handling across all readers and the listener, which
            // share _players, _games and the sessions.
            lock(_players)
              Process(network_id, buffer, j);
            while(buffer[j] != 0)
              ++j;
          }
          _stream_idx[network_id] = 0;
        }
      }

      Report("End of Stream: " + network_id);
      lock(_players)
        Close(network_id);
    }

    /// <summary>
    /// Frees a connection's slot. SessionOf must run before _players[network_id] is cleared,
    /// because it reads that player's game.
    /// </summary>
    private void Close(int network_id)
    {
      SessionServer session = SessionOf(network_id);
      if(session == null)
      {
        Report("Missing Close Session");
        _players[network_id] = null;
        _reader[network_id] = null;
        _recv_buffer[network_id] = _send_buffer[network_id] = null;
        _stream[network_id].Close();
        return;
      }

      string player_name = _players[network_id].Name;
      int player_id = _players[network_id].PlayerId;
      _players[network_id] = null;
      _reader[network_id] = null;

      DeletePlayer(session, network_id);

      if(session.Players.Count == 0)
        CleanUp();
      else
      {
        bool host_changed = false;
        // If the host left, the first remaining member becomes host.
        if(session.Host == network_id)
        {
          int host = session.Players[0];
          session.Host = host;
          host_changed = true;
        }

        // LOSTPLAYER and NEWHOST are built in the leaving connection's send buffer, which is
        // released only after these sends.
        int kdx = 0;
        _send_buffer[network_id][kdx++] = (byte)PlayMessage.LOSTPLAYER;
        Util.FromInt(_send_buffer[network_id], player_id, ref kdx);
        Util.FromString(_send_buffer[network_id], player_name, ref kdx);
        _send_buffer[network_id][kdx++] = 0;
        foreach(int player in session.Players)
          if(player != network_id)
            Send(player, network_id, kdx);

        if(host_changed == true)
        {
          int host = session.Host;
          // NEWHOST carries the new host's player id, which clients compare with their own in
          // NewHost.
          int host_id = _players[host].PlayerId;
          kdx = 0;
          _send_buffer[network_id][kdx++] = (byte)PlayMessage.NEWHOST;
          Util.FromInt(_send_buffer[network_id], host_id, ref kdx);
          _send_buffer[network_id][kdx++] = 0;
          foreach(int player in session.Players)
            if(player != network_id)
              Send(player, network_id, kdx);
        }
      }

      _recv_buffer[network_id] = _send_buffer[network_id] = null;
      _stream[network_id].Close();
    }

    #region Public
    public PlayServer(int port, Action<string> report = null, int buf_size = 1024000)
    {
      _port = port;
      _report = report;
      _next_session = 0;
      _buf_size = buf_size;

      _players = new PlayerServer[MaxPlayer];
      _stream = new NetworkStream[MaxPlayer];
      _stream_idx = new int[MaxPlayer];
      _reader = new Thread[MaxPlayer];
      _recv_buffer = new byte[MaxPlayer][];
      _send_buffer = new byte[MaxPlayer][];

      // The listener thread starts at once, after every per-slot array exists.
      _listen = new Thread(Listen);
      _listen.Name = "TCP Listener";
      _listen.Start();
    }

    private IPAddress Addr
    { get {return _addr;} }

    /// <summary>
    /// Prepares a slot and starts its reader with network_id as the argument. The placeholder
    /// player has no game, so HOSTSESSION, JOINSESSION and DATA are refused until PLAYERNAME
    /// arrives.
    /// </summary>
    public void AddStream(int network_id, NetworkStream stream)
    {
      _stream[network_id] = stream;
      _players[network_id] = new PlayerServer(-1, "", null);
      _recv_buffer[network_id] = new byte[_buf_size];
      _stream_idx[network_id] = 0;
      _send_buffer[network_id] = new byte[_buf_size];

      _reader[network_id] = new Thread(Reader);
      _reader[network_id].Name = "TCP Reader";
      _reader[network_id].Start(network_id);
    }

    public string Process(int network_id, byte[] buffer, int idx)
    {
      PlayMessage message = (PlayMessage)buffer[idx];
      switch(message)
      {
      case PlayMessage.DATA:
        return ProcessData(network_id, buffer, idx);

      case PlayMessage.PLAYERNAME:
        return ProcessPlayer(network_id, buffer, idx);

      case PlayMessage.HOSTSESSION:
        return ProcessHost(network_id, buffer, idx);

      case PlayMessage.JOINSESSION:
        return ProcessJoin(network_id, buffer, idx);
      }
      return "Unknown packet";
    }

    public void Close()
    {
      if(_listener != null)
        _listener.Stop();
      // Closing each stream makes its reader's Read fail, which runs that connection's Close.
      foreach(NetworkStream stream in _stream)
        if(stream != null)
          stream.Close();
    }
    #endregion
  }
}
