// Stand-in for Mono.Android (the Android device's framework): Java.IO, the exception Android throws for a missing file.
namespace Java.IO
{
    public class FileNotFoundException : System.IO.FileNotFoundException
    {
        public FileNotFoundException(string message) : base(message) { }
    }
}
