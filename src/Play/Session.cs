/*
 * Client-side entry from the server's session list, holding the session id and name.
 */
namespace Play
{
  public class Session
  {
    private int _id;
    private string _name;

    public Session()
    {
      _id = -1;
      _name = "";
    }

    public Session(int id, string name)
    {
      _id = id;
      _name = name;
    }
    public int Id
    {
      get {return _id;}
    }

    public string Name
    {
      get {return _name;}
    }
  }

}
