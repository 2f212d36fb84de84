/*
 * Client side of a text protocol. Connect opens a TCP connection and starts a reader thread, and
 * each public send method writes one message framed as a type byte, text fields and a zero byte.
 * The reader collects bytes until a read ends on a zero byte, then passes each message's start
 * index to the process callback. The callback can decode payloads with EnumSessions, OtherPlayer
 * and NewHost, which also update the player id and host flag.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;

namespace Play
{
  public class PlayClient
  {
    private string _game_name;
    private string _player_name;
    private TcpClient _socket;
    private NetworkStream _stream;
    private int _stream_idx;
    private int _player_id;
    private bool _is_host;
    private byte[] _send_buffer;
    private byte[] _recv_buffer;
    private Thread _thread;
    private Action<byte[], int> _process;

    private void Reader()
    {
      // On Windows the reader polls DataAvailable instead of blocking in Read.
      if(Environment.OSVersion.Platform == PlatformID.Win32NT)
        ReaderNonBlocking();
      else
        ReaderBlocking();
    }

    private void ReaderBlocking()
    {
      while(ReaderData() == true) {}
      Console.WriteLine("End of Stream");
    }
    private void ReaderNonBlocking()
    {
      while(true)
      {
        bool available;
        try
        {
          available = _stream.DataAvailable;
        }
        catch
        {
          break;
        }
        if(available == true && ReaderData() == false)
          break;
        // Polls every 30 ms; a throw from DataAvailable ends the loop.
        Thread.Sleep(30);
      }
      Console.WriteLine("End of Stream");
    }

    /// <summary>
    /// Returns false when the read throws or the peer closes (count 0). Bytes accumulate at
    /// _stream_idx, so a message split across reads waits until a read ends on a zero byte.
    /// </summary>
    private bool ReaderData()
    {
      int count = -1;
      try
      {
        count = _stream.Read(_recv_buffer, _stream_idx,
                             _recv_buffer.Length - _stream_idx);
      }
      catch
      {
      }

      if(count <= 0)
        return false;

      _stream_idx += count;
      if(_recv_buffer[_stream_idx-1] == 0)
      {
        // Example: with two messages of 4 and 3 bytes including terminators, _process is called at
        // 0 and 4; the inner loop stops j on each zero and ++j steps past it.
        for(int j = 0; j < _stream_idx; ++j)
        {
          _process(_recv_buffer, j);
          while(_recv_buffer[j] != 0)
            ++j;
        }
        _stream_idx = 0;
      }

      return true;
    }

    private int Send(int idx)
    {
      if(_stream == null)
        return -1;
      try
      {
        _stream.Write(_send_buffer, 0, idx);
      }
      catch
      {
        return -1;
      }
      return idx;
    }

    /// <summary>
    /// Each char is cast to one byte, keeping only its low 8 bits.
    /// </summary>
    private int SendMessage(PlayMessage message, string data)
    {
      _send_buffer[0] = (byte)message;
      int idx = 1;

      foreach(char c in data)
        _send_buffer[idx++] = (byte)c;

      _send_buffer[idx++] = 0;
      return Send(idx);
    }

    private int SendMessage(PlayMessage message, int id, string data)
    {
      _send_buffer[0] = (byte)message;
      int idx = 1;

      // The id goes first as decimal digits and a space, which the server reads back with
      // Util.ToInt.
      Util.FromInt(_send_buffer, id, ref idx);

      foreach(char c in data)
        _send_buffer[idx++] = (byte)c;

      _send_buffer[idx++] = 0;
      return Send(idx);
    }

    private int SendMessage(PlayMessage message, int data)
    {
      _send_buffer[0] = (byte)message;
      int idx = 1;

      Util.FromInt(_send_buffer, data, ref idx);

      _send_buffer[idx++] = 0;
      return Send(idx);
    }

    private int SendMessage(PlayMessage message, string data0, string data1)
    {
      _send_buffer[0] = (byte)message;
      int idx = 1;

      foreach(char c0 in data0)
        _send_buffer[idx++] = (byte)c0;

      // A newline separates the two strings, which is where Util.ToString stops.
      _send_buffer[idx++] = (byte)'\n';
      foreach(char c1 in data1)
        _send_buffer[idx++] = (byte)c1;

      _send_buffer[idx++] = 0;
      return Send(idx);
    }

    #region Public
    // Constructors and destructors
    public PlayClient(string game_name, Action<byte[], int> process, int buf_size = 1024000)
    {
      _game_name = game_name;
      _player_id = -1;
      _is_host = false;
      _send_buffer = new byte[buf_size];
      _recv_buffer = new byte[buf_size];
      _process = process;
    }

    // Properties
    public int PlayerId
    { get {return _player_id;} }

    public bool IsHost
    { get {return _is_host;} }

    public string PlayerName
    { get {return _player_name;} }

    public string Connect(string server, int port)
    {
      // Closing the old socket makes the old reader's Read fail, so Join can return.
      if(_socket != null)
        _socket.Close();
      if(_thread != null)
        _thread.Join();
      _stream_idx = 0;

      _socket = new TcpClient(server, port);
      _stream = _socket.GetStream();

      _thread = new Thread(Reader);
      _thread.Name = "Client Reader";
      _thread.Start();

      return "";
    }

    public bool SetPlayerName(string player_name)
    {
      _player_name = player_name;
      return (SendMessage(PlayMessage.PLAYERNAME,
                          _game_name, player_name) != -1);
    }
    public bool HostSession(string session_name)
    {
      _is_host = true;
      return (SendMessage(PlayMessage.HOSTSESSION,
                          session_name) != -1);
    }
    public bool JoinSession(int id)
    {
      _is_host = false;
      return (SendMessage(PlayMessage.JOINSESSION,
                          id) != -1);
    }
    public bool SendData(int id, string data)
    {
      return (SendMessage(PlayMessage.DATA, id, data) != -1);
    }

    /// <summary>
    /// Parses the server's SESSIONS reply: the id the server assigned this client, then id and name
    /// pairs until the zero byte. idx must point at the first field after the type byte.
    /// </summary>
    public List<Session> EnumSessions(byte[] buffer, ref int idx)
    {
      List<Session> sessions = new List<Session>();

      _player_id = Util.ToInt(buffer, ref idx);
      while(buffer[idx] != 0)
      {
        int id = Util.ToInt(buffer, ref idx);
        string name = Util.ToString(buffer, ref idx);
        Session s = new Session(id, name);
        sessions.Add(s);
      }

      return sessions;
    }

    public string OtherPlayer(byte[] buffer, ref int idx, ref int new_id)
    {
      new_id = Util.ToInt(buffer, ref idx);
      return Util.ToString(buffer, ref idx);
    }

    public int NewHost(byte[] buffer, ref int idx)
    {
      int host = Util.ToInt(buffer, ref idx);
      // The host flag is set only when the announced id equals the id stored by EnumSessions.
      _is_host = (host == _player_id);
      return host;
    }

    public void Close()
    {
      // The reader thread is not joined here; closing the socket ends its loop.
      if(_socket != null)
        _socket.Close();
      _socket = null;
      _stream = null;
      _thread = null;
    }
    #endregion
  }
}
