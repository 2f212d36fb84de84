/*
 * A location marker saved as one text line: force, coordinates, size, damage, flags, then the name
 * to the end of the line. Data from versions before 10 has no flags field, so the flags read as 0;
 * Write always includes the field.
 */
using System.IO;                        
using System.Collections.Generic;

namespace VELRINIX
{
    public class Location : Marker
    {
        public Location() : base(MarkerType.XLocationMarker)
        {
        }
        public override bool Read(TextReader istr, List<Load> loads, int version)
        {
            if (!Classic.StreamIO.Read(istr, out _force))
                return false;
            if (!_coor.Read(istr))
                return false;
            if (!Classic.StreamIO.Read(istr, out _size))
                return false;
            if (!Classic.StreamIO.Read(istr, out _damage))
                return false;
            _flags = 0;
            if (version >= 10) {
                if (!Classic.StreamIO.Read(istr, out _flags))
                    return false;
            }
            // Consumes the single space Write puts before the name, so the name keeps any inner
            // spaces but gains no leading one.
            istr.Read();
            _name = istr.ReadLine();
            return true;
        }
        public override bool Write(TextWriter ostr)
        {
            ostr.Write(_force);
            ostr.Write(' ');
            if (!_coor.Write(ostr))
                return false;
            ostr.Write(' ');
            ostr.Write(_size);
            ostr.Write(' ');
            ostr.Write(_damage);
            ostr.Write(' ');
            ostr.Write(_flags);
            ostr.Write(' ');
            ostr.WriteLine(_name);
            return true;
        }
    }
}
