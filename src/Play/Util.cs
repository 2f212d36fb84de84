/*
 * Encodes and decodes the wire fields: an integer is decimal digits followed by a space, and a
 * string is followed by a newline, with each char stored as one byte. Decoders read from jdx up to
 * the separator or a zero byte. They step past a separator but stop on the zero, so callers can
 * test for the message end.
 */
using System.Text;

namespace Play
{
  public static class Util
  {
    /// <summary>
    /// ThreadStatic gives each thread its own builder, so reader threads decoding at the same time
    /// do not share one.
    /// </summary>
    [System.ThreadStatic]
    private static StringBuilder _builder;

    public static int ToInt(byte[] from_buffer, ref int jdx)
    {
      _builder = new StringBuilder();
      while(from_buffer[jdx] != ' ' && from_buffer[jdx] != 0)
        _builder.Append((char)from_buffer[jdx++]);
      if(from_buffer[jdx] != 0)
        jdx++;
      return int.Parse(_builder.ToString());
    }

    public static void FromInt(byte[] to_buffer, int value, ref int idx)
    {
      string str = value.ToString();
      foreach(char c in str)
        to_buffer[idx++] = (byte)c;
      to_buffer[idx++] = (byte)' ';
    }

    public static string ToString(byte[] from_buffer, ref int jdx)
    {
      _builder = new StringBuilder();
      while(from_buffer[jdx] != '\n' && from_buffer[jdx] != 0)
        _builder.Append((char)from_buffer[jdx++]);
      if(from_buffer[jdx] != 0)
        jdx++;
      return _builder.ToString();
    }

    public static void FromString(byte[] to_buffer, string str, ref int idx)
    {
      foreach(char c in str)
        to_buffer[idx++] = (byte)c;
      to_buffer[idx++] = (byte)'\n';
    }

    public static string Message(byte[] from_buffer, int idx)
    {
      _builder = new StringBuilder();
      for(int j = idx; from_buffer[j] != 0; ++j)
        _builder.Append((char)from_buffer[j]);
      return _builder.ToString();
    }
  }
}
