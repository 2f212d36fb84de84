// TScrollView's own gesture rules (tap, double tap within 250 ms, long press after 500 ms, two-finger pinch),
// driven by MotionEvents with Android's action codes and event times, as the stand-in device delivers them.
using System.Collections.Generic;
using Android.App;
using Android.Views;
using LorbeVel;
using Xunit;

[Collection("device")]
public class TScrollViewTests
{
    /// <summary>
    /// Pointer index 1 shifted into the action's pointer-index bits, so that PointerDown or
    /// PointerUp combined with it means the second finger went down or came up.
    /// </summary>
    private const MotionEventActions Second = (MotionEventActions)(1 << MotionEvent.ActionPointerIndexShift);

    /// <summary>
    /// Records each gesture callback as "Name x y" in call order, so that tests can compare whole
    /// sequences. The view is laid out at 400 by 300, with its width and height set to 800 and 600.
    /// </summary>
    private sealed class Probe : TScrollView
    {
        public readonly List<string> Calls = new List<string>();
        public Probe() : base(new Activity(), 30)
        {
            Layout(0, 0, 400, 300);
            SetWidth(800);
            SetHeight(600);
        }
        protected override void OnSingleDown(float x, float y) => Calls.Add($"SingleDown {x} {y}");
        protected override void OnSingleUp(float x, float y) => Calls.Add($"SingleUp {x} {y}");
        protected override void OnDoubleDown(float x, float y) => Calls.Add($"DoubleDown {x} {y}");
        protected override void OnDoubleUp(float x, float y) => Calls.Add($"DoubleUp {x} {y}");
        protected override void OnLongDown(float x, float y) => Calls.Add($"LongDown {x} {y}");
        protected override void OnLongSingleUp(float x, float y) => Calls.Add($"LongSingleUp {x} {y}");
        protected override void OnTwoDown(float x, float y) => Calls.Add($"TwoDown {x} {y}");
        protected override void OnTwoUp(float x, float y) => Calls.Add($"TwoUp {x} {y}");
    }

    /// <summary>
    /// Splits the flat x,y pairs into one array per pointer. The down time is fixed at 1000 and
    /// time is the event time, so gaps between times drive the tap rules.
    /// </summary>
    private static bool Send(View view, long time, MotionEventActions action, params float[] xy)
    {
        float[] xs = new float[xy.Length / 2], ys = new float[xy.Length / 2];
        for (int i = 0; i < xs.Length; i++) { xs[i] = xy[2 * i]; ys[i] = xy[2 * i + 1]; }
        return view.OnTouchEvent(MotionEvent.Obtain(1000, time, action, xs, ys));
    }

    [Fact]
    public void TapIsSingleDownThenSingleUpAtThePoint()
    {
        Probe view = new Probe();
        Assert.True(Send(view, 1000, MotionEventActions.Down, 40, 30));
        Assert.True(Send(view, 1080, MotionEventActions.Up, 40, 30));
        Assert.Equal(new[] { "SingleDown 40 30", "SingleUp 40 30" }, view.Calls);
    }

    [Fact]
    public void SecondDownWithin250msIsDoubleTapButLaterIsAnotherTap()
    {
        Probe view = new Probe();
        Send(view, 1000, MotionEventActions.Down, 40, 30);
        Send(view, 1050, MotionEventActions.Up, 40, 30);
        // This down comes 200 ms after the first down and 150 ms after the up, both within 250 ms.
        // The down at 1600 is 400 ms after the previous down, so it starts a new tap.
        Send(view, 1200, MotionEventActions.Down, 40, 30);
        Send(view, 1250, MotionEventActions.Up, 40, 30);
        Send(view, 1600, MotionEventActions.Down, 40, 30);
        Send(view, 1650, MotionEventActions.Up, 40, 30);
        Assert.Equal(new[] { "SingleDown 40 30", "SingleUp 40 30", "DoubleDown 40 30", "DoubleUp 40 30",
                             "SingleDown 40 30", "SingleUp 40 30" }, view.Calls);
    }

    [Fact]
    public void HoldingPast500msIsLongPressReportedOnTheUiThread()
    {
        Probe view = new Probe();
        view.Resume();                                   // the view's 30 ms timer checks for the long press
        try
        {
            Send(view, 1000, MotionEventActions.Down, 40, 30);
            // 300 ms is short of the 500 ms needed for a long press.
            DeviceHost.Pump(300);
            Assert.DoesNotContain("LongDown 40 30", view.Calls);
            DeviceHost.Pump(500);                        // the timer hands OnLongDown to the UI thread
            Assert.Contains("LongDown 40 30", view.Calls);
            Send(view, 1800, MotionEventActions.Up, 40, 30);
            // [^1] is the last call, so the long press ends with LongSingleUp instead of SingleUp.
            Assert.Equal("LongSingleUp 40 30", view.Calls[^1]);
            Assert.DoesNotContain("SingleUp 40 30", view.Calls);
        }
        finally { view.Pause(); }
    }

    [Fact]
    public void SpreadingTwoFingersToTwiceTheDistanceDoublesTheScale()
    {
        Probe view = new Probe();
        // The fingers start 100 apart (150 and 250) and move to 200 apart (100 and 300), giving a
        // scale of 2. Their midpoint stays at (200,100): at scale 2 it sits at content (400,200),
        // so the left edge is 400 − 200 = 200 and the top edge is 200 − 100 = 100.
        Send(view, 1000, MotionEventActions.Down, 150, 100);
        Assert.True(Send(view, 1020, MotionEventActions.PointerDown | Second, 150, 100, 250, 100));
        Send(view, 1040, MotionEventActions.Move, 100, 100, 300, 100);
        Assert.True(Send(view, 1060, MotionEventActions.PointerUp | Second, 100, 100, 300, 100));
        Send(view, 1080, MotionEventActions.Up, 100, 100);
        Assert.Equal(2f, view.Scale);
        Assert.Equal(200f, view.LeftEdge);               // the point between the fingers stays in place
        Assert.Equal(100f, view.TopEdge);
        Assert.Equal("TwoDown 200 100", view.Calls[1]);
        Assert.DoesNotContain(view.Calls, c => c.StartsWith("SingleUp") || c.StartsWith("Double"));
    }

    [Fact]
    public void LiftingTheFirstFingerOfAPinchEndsItToo()
    {
        Probe view = new Probe();
        Send(view, 1000, MotionEventActions.Down, 150, 100);
        Send(view, 1020, MotionEventActions.PointerDown | Second, 150, 100, 250, 100);
        Send(view, 1040, MotionEventActions.Move, 100, 100, 300, 100);
        // PointerUp without Second lifts pointer 0, the first finger, and this still ends the
        // pinch.
        Assert.True(Send(view, 1060, MotionEventActions.PointerUp, 100, 100, 300, 100));
        Send(view, 1080, MotionEventActions.Up, 300, 100);
        Assert.Contains("TwoUp 150 100", view.Calls);       // at the lifted finger, (200 + 100) / 2
    }
}
