/*
 * Delegate type for a function that opens a named file and returns a StreamReader for it.
 */
using System.IO;

namespace Classic {
  public delegate StreamReader FileOpener(string file_name);
}
