/*
 * Measures how often and how long a bracketed piece of work runs. Each Start/Stop pair adds its
 * elapsed milliseconds to a total. Once at least the interval has passed since the last report,
 * Stop prints calls per second, average milliseconds per call and the busy share of that window,
 * then resets the counters.
 */
using System;
using System.Diagnostics;

namespace Classic
{

  public class CPUWatch
  {
    private Stopwatch _watch = new Stopwatch();
    private string _message;
    private long _interval;
    private long _last_time;
    private long _cpu_time;
    private long _cpu_start;
    private int _count;

    public CPUWatch(string message, long interval = 1000L)
    {
      _message = message;
      _interval = interval;
      _last_time = 0L;
      _cpu_time = 0L;
      _count = 0;
      _watch.Start();
    }

    public void Start()
    {
      _cpu_start = _watch.ElapsedMilliseconds;
    }

    public void Stop()
    {
      long now = _watch.ElapsedMilliseconds;
      _cpu_time += now - _cpu_start;
      _count++;

      long elapsed = now - _last_time;
      if(elapsed >= _interval)
      {
        // Example: 20 calls totalling 500 ms in a 1000 ms window print 20/s 25ms 50%.
        Console.WriteLine("{0} {1}/s {2}ms {3}%",
                          _message,
                          1000*_count/elapsed,
                          _cpu_time/_count,
                          100L*_cpu_time/elapsed);
        _count = 0;
        _cpu_time = 0L;
        _last_time = now;
      }
    }
  }
}
