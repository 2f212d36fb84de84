/*
 * Keeps the day, hour, minute and second as separate counters, with the day starting at 1. Advance
 * adds seconds and carries any overflow upward, and Total turns the fields into a single count of
 * seconds. Read and Write use four integers in day, hour, minute, second order.
 */
using System;
using System.IO;
using Classic;

namespace VELRINIX
{
  public class Time
  {
    public Time(int day = 1, int hour = 0, int minute = 0, int second = 0)
    {
      _day = day;
      _hour = hour;
      _minute = minute;
      _second = second;
    }

    public Time(Time time)
    {
      _day = time._day;
      _hour = time._hour;
      _minute = time._minute;
      _second = time._second;
    }

    public void Clear()
    {
      _day = 1;
      _hour = _minute = _second = 0;
    }

    public Int32 Day
    {
      get { return _day; }
      set { _day = value; }
    }

    public Int32 Hour
    {
      get { return _hour; }
      set { _hour = value; }
    }

    public Int32 Minute
    {
      get { return _minute; }
      set { _minute = value; }
    }

    public Int32 Second
    {
      get { return _second; }
      set { _second = value; }
    }

    /// <summary>
    /// The day is counted in full, so day 1 at 02:03:04 gives 4 + 60*(3 + 60*(2 + 24*1)) = 93784,
    /// not 7384.
    /// </summary>
    public int Total()
    {
      return _second + 60 * (_minute + 60 * (_hour + 24 * _day));
    }

    /// <summary>
    /// Carries only upward, one unit per loop pass. For example, 01:59:30 plus 45 gives second 75,
    /// then minute 60 and second 15, then 02:00:15. A negative argument is not borrowed from the
    /// larger fields.
    /// </summary>
    public void Advance(int seconds)
    {
      _second += seconds;
      while( _second >= 60 )
      {
        _minute += 1;
        _second -= 60;
      }
      while( _minute >= 60 )
      {
        _hour += 1;
        _minute -= 60;
      }
      while( _hour >= 24 )
      {
        _day += 1;
        _hour -= 24;
      }
    }

    /// <summary>
    /// Any failed read returns false, and the fields read before it stay overwritten.
    /// </summary>
    public bool Read(TextReader istr)
    {
      if
      (
        !StreamIO.Read(istr, out _day) ||
        !StreamIO.Read(istr, out _hour) ||
        !StreamIO.Read(istr, out _minute) ||
        !StreamIO.Read(istr, out _second)
      )
      {
        return false;
      }
      return true;
    }

    public bool Write(TextWriter ostr)
    {
      ostr.Write
      (
        "{0} {1} {2} {3}",
        _day, _hour, _minute, _second
      );
      return true;
    }

    //
    // Internal...
    //
    private Int32 _second;
    private Int32 _minute;
    private Int32 _hour;
    private Int32 _day;
  }
}
