// Stand-in for Mono.Android (the Android device's framework): Java.Lang.
namespace Java.Lang
{
    /// <summary>Base of every bound Java type.</summary>
    public class Object : System.IDisposable
    {
        public void Dispose() { Dispose(true); System.GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }
    }
}
