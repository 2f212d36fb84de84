/*
 * Keeps a resizable array of integer allocations and saves or loads it as text: the length, then
 * each value after a single space. Read replaces the array with a zeroed one of the read size and
 * stops with false at the first unreadable value, leaving the later entries zero.
 */
using System.IO;                        

namespace VELRINIX
{
    public class Allocation
    {
        // Data members
        private int[] _alloc = new int[0];
        // Construction and destruction
        public Allocation() {
        }
        // Accessors
        public int Dim { get { return _alloc.Length; } }
        public void SetDim(int dim)
        {
            // Discards the old values; every entry of the new array starts at zero.
            _alloc = new int[dim];
            for (int n = 0; n < dim; ++n)
                _alloc[n] = 0;
        }
        public int[] Alloc
        {
            get { return _alloc; }
            // Stores the given array itself, so later changes by the caller show through.
            set { _alloc = value; }
        }
        // Operations
        public bool Read(TextReader istr)
        {
            int size;
            if (!Classic.StreamIO.Read(istr, out size))
                return false;
            _alloc = new int[size];
            for (int n = 0; n < _alloc.Length; ++n)
                if (!Classic.StreamIO.Read(istr, out _alloc[n]))
                    return false;
            return true;
        }
        public bool Write(TextWriter ostr)
        {
            ostr.Write(_alloc.Length);
            for (int n = 0; n < _alloc.Length; ++n)
            {
                ostr.Write(' ');
                ostr.Write(_alloc[n]);
            }
            return true;
        }
    }
}
