/*
 * Server-side record of one connection: its id, player name and game. The values -1, an empty name
 * and no game mark a connection that has not yet named itself.
 */
namespace Play
{
  public class PlayerServer
  {
    private int _player_id;
    private string _name;
    private GameServer _game;

    public PlayerServer()
    {
      _player_id = -1;
      _name = "";
      _game = null;
    }

    public PlayerServer(int player_id, string name, GameServer game)
    {
      _player_id = player_id;
      _name = name;
      _game = game;
    }

    public int PlayerId
    {
      get {return _player_id;}
    }

    public string Name
    {
      get {return _name;}
    }

    public GameServer Game
    {
      get {return _game;}
    }
  }

}
