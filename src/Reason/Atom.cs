namespace Reason {
    //// ////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// represent an atom
    /// </summary>
    public class Atom : Field {

    }
}
