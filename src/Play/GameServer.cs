/*
 * Groups the server's sessions under one game name; the server finds games by name and adds
 * sessions to the exposed list.
 */
using System.Collections.Generic;

namespace Play
{
  public class GameServer
  {
    private string _name;
    private List<SessionServer> _sessions = new List<SessionServer>();

    public GameServer(string name)
    {
      _name = name;
    }

    public string Name
    {
      get {return _name;}
    }

    public List<SessionServer> Sessions
    {
      get {return _sessions;}
    }

  }

}
