/*
 * Ties one mission number to a number, an index and at most one AirCounter flight, as an entry in
 * an AirOperation's package list. Equality and the type tests use only the three numbers. The
 * flight is written and read only when present, marked by a count of 1 or 0 ahead of it.
 */
using System;
using System.IO;
using Classic;
namespace VELRINIX
{
	public class Package
	{
    int _operation;
    int _number;
    int _index;
    AirCounter _flight;
    public Package(int operation = 0, int number = 0, int index = 0,
                    AirCounter flight = null)
    { _operation = operation;
      _number = number;
      _index = index;
      _flight = flight; }
    public int Operation { get { return _operation; } }
    public int Number    { get { return _number; } }
    public int Index     { get { return _index; } }
    public AirCounter Flight { get { return _flight; }
                           set { _flight = value; } }
    /// <summary>
    /// The flight is not compared.
    /// </summary>
    public bool SameAs(Package package) {
      return (_operation == package.Operation &&
              _number == package.Number &&
              _index == package.Index);
    }
    /// <summary>
    /// Missions 1 and 2 are DCA and OCA in AirOperation.Name; a zero Number makes each of these
    /// tests false.
    /// </summary>
    public bool IsAirSuperiority() {
      return ((_operation == 1 ||
                _operation == 2) && _number != 0);
    }
    public bool IsElectronicAttack() {
      return (_operation == 5 && _number != 0);
    }
    public bool IsSEAD() {
      return (_operation == 7 && _number != 0);
    }
	  public bool Read(TextReader istr, OB oob, int version) {
      int numberFlights;
      if (!StreamIO.Read(istr, out _operation) ||
          !StreamIO.Read(istr, out _number) ||
          !StreamIO.Read(istr, out _index) ||
          !StreamIO.Read(istr, out numberFlights)) return false;
      // Any nonzero count reads exactly one flight; with 0, Flight keeps its previous value.
      if (numberFlights != 0) {
        _flight = new AirCounter(null);
        if (!_flight.Read(istr, oob, version)) return false;
      }
      return true;

    }
    public bool Write(TextWriter ostr) {
      ostr.Write(_operation); ostr.Write(' ');
      ostr.Write(_number); ostr.Write(' ');
      ostr.Write(_index); ostr.Write(' ');

      if (_flight != null) {
        ostr.WriteLine(1);
        _flight.Write(ostr);
      } else {
        ostr.Write(0);
      }
      return true;
    }}
}
