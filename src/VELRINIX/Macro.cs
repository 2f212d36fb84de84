/*
 * A named list of missions stored as text: the macro type as an integer, the mission count, each
 * mission after a space, then a space and the name up to the end of the line. On reading, the type
 * picks the mission class: AirMacro yields AirMission entries and every other type yields
 * SeaMission entries.
 */
using System;
using System.IO;                        
using System.Collections.Generic;

namespace VELRINIX
{
    public class Macro
    {
        // Data members
        private MacroType _type;
        private string _name = "";
        private List<Mission> _orders = new List<Mission>();
        // Construction and destruction
        public Macro() {}
        // Accessors
        public MacroType Type
        {
            get { return _type; }
            set { _type = value; }
        }
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        public List<Mission> Orders
        {
            get { return _orders; }
            set { _orders = value; }
        }
        // Operations
        public bool Read(TextReader istr, int version)
        {
            // Clears the list first, so a failed read leaves only the missions parsed so far.
            _orders.Clear();
            int itype, size;
            if (!Classic.StreamIO.Read(istr, out itype) || !Classic.StreamIO.Read(istr, out size))
                return false;
            _type = (MacroType)itype;
            while (size-- > 0)
            {
                Mission mission = (_type != MacroType.AirMacro) ? 
                    new SeaMission() : (Mission)new AirMission();
                if (!mission.Read(istr, version))
                    return false;
                _orders.Add(mission);
            }
            // Skips the separator space written before the name.
            istr.Read();
            _name = istr.ReadLine();
            return true;
        }
        public bool Write(TextWriter ostr)
        {
            ostr.Write((int)_type);
            ostr.Write(' ');
            ostr.Write(_orders.Count);
            foreach (Mission order in _orders)
            {
                ostr.Write(' ');
                if (!order.Write(ostr))
                    return false;
            }
            ostr.Write(' ');
            ostr.WriteLine(_name);
            return true;
        }
    }
}
