/*
 * Server-side session: an id, a name, the host's network id and the network ids of its members.
 * The host is added as the first member at creation. When the host leaves, the server sets Host to
 * the first remaining member.
 */
using System.Collections.Generic;

namespace Play
{
  public class SessionServer
  {
    private int _id;
    private string _name;
    private int _host;
    private List<int> _players = new List<int>();

    public SessionServer(int id, string name, int host)
    {
      _id = id;
      _name = name;
      _host = host;
      _players.Add(host);
    }

    public int Id
    {
      get {return _id;}
    }

    public string Name
    {
      get {return _name;}
    }

    public int Host
    {
      get {return _host;}
      set {_host = value;}
    }

    public List<int> Players
    {
      get {return _players;}
    }

    public bool IsPlayer(int network_id)
    {
      foreach(int n in _players)
        if(n == network_id)
          return true;
      return false;
    }
  }

}
