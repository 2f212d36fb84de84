/*
 * Implements a pannable, zoomable Android View: touches become a scroll offset (_left_edge,
 * _top_edge) and a scale over content of size _width by _height, and OnDraw applies both so
 * subclasses draw in content units after calling base. OnTouchEvent routes each action to a
 * handler that updates the gesture flags and calls a virtual On* hook with the touch converted to
 * content coordinates. A Java Timer created in Resume posts TimerCallback to the UI thread each
 * interval, where fling momentum decays and long presses are detected. The Context must be an
 * Activity, and Resume must run before Pause because it creates the timer.
 */
using System;
using System.Diagnostics;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using Java.Util;

namespace LorbeVel
{
	public class TScrollView : View
	{
		/// <summary>
		/// Milliseconds of event time within which a second Down counts as a double tap.
		/// </summary>
		private const long XDoubleTap = 250;
		/// <summary>
		/// Milliseconds of timer ticks a finger must stay down without moving before OnLongDown
		/// fires.
		/// </summary>
		private const long XLongPress = 500;
		/// <summary>
		/// Fling deceleration is release speed divided by this, so each axis reaches zero within
		/// about 500 ms of ticks.
		/// </summary>
		private const float XFriction = 500;
		/// <summary>
		/// Release speeds below this, in pixels per millisecond, start no fling.
		/// </summary>
		private const float XFlickSpeed = 1.0f;
		/// <summary>
		/// Scaled by screen density in Initialize; finger travel from the Down point below that
		/// distance counts as a hold, not a drag.
		/// </summary>
		private const float XMoveDistance = 10;
		private const long XScrollInterval = 30;
		private const float XDensityFactor = 1.5f;
		/// <summary>
		/// Edges are scroll offsets in scaled pixels, kept within 0.._max_x and 0.._max_y;
		/// _prev_scale is the scale ToggleZoom returns to.
		/// </summary>
		private float _left_edge, _top_edge, _prev_scale;
		private float _last_x, _last_y, _orig_x, _orig_y;
		private float _speed_x, _speed_y, _accel;
		private float _old_dist;
		private float _width, _height;
		private float _max_x, _max_y;
		/// <summary>
		/// Pivot of the current zoom, in view pixels, set by a double tap or a two-finger down.
		/// </summary>
		private float _mid_x, _mid_y;
		/// <summary>
		/// Unclamped offsets carried through successive Scaling steps so that clamping at an edge
		/// does not shift the pivot.
		/// </summary>
		private float _real_left, _real_top;
		private bool _is_move, _is_double, _was_moving, _is_down, _is_long, _is_two;
		private long _last_tap, _last_move, _last_check;
		private bool _zoom_in;
		private Timer _timer;
		private long _last_time;
		private float _scale = 1;
		private float _min_scale = 0.1f;
		private float _max_scale = 10;
		/// <summary>
		/// Supplies tick deltas; it is stopped while paused, so paused time is not counted.
		/// </summary>
		private Stopwatch _watch = new Stopwatch();
		private bool _is_running = true;
		private long _scroll_interval;
		private float _density = 1;
		private float _move_distance = 10;
		protected Context _context;
				
		public TScrollView(Context context, long scroll_interval = XScrollInterval) : base(context)
		{
			Initialize(context, scroll_interval);
		}
		
		public TScrollView(Context context, IAttributeSet attrs, long scroll_interval = XScrollInterval) : base(context, attrs)
		{
			Initialize(context, scroll_interval);
		}
		
		public TScrollView(Context context, IAttributeSet attrs, int def_style, long scroll_interval = XScrollInterval) : base(context, attrs, def_style)
		{
			Initialize(context, scroll_interval);
		}
		
		public void SetWidth(float width)
		{
			_width = width;	// NOTE: we cannot call Invalidate here
			// Recomputes the scroll limit and re-clamps the left edge; View.Width is 0 before
			// layout, which is why OnLayout calls SetScale again. Example: width 1000, scale 2,
			// view 480 gives a limit of 1520.
			SetMaxX(_scale * _width - Width);
		}
		
		protected void SetHeight(float height)
		{
			_height = height;	// NOTE: we cannot call Invalidate here
			SetMaxY(_scale * _height - Height);
		}
		
		public void SetMinScale(float min_scale, bool use_density = false)
		{
			if(use_density)
				min_scale *= _density * XDensityFactor;
			
			// The minimum is kept at or below the maximum. With density 2 and use_density, 0.5
			// becomes 0.5 × 2 × 1.5 = 1.5.
			_min_scale = Math.Min(min_scale, _max_scale);
		}
		
		public void SetMaxScale(float max_scale, bool use_density = false)
		{
			if(use_density)
				max_scale *= _density * XDensityFactor;
				
			_max_scale = Math.Max(_min_scale, max_scale);
		}
		
		public float LeftEdge
		{
			get{return _left_edge;}
		}
		
		public void SetLeftEdge(float left_edge)
		{
			_left_edge = Math.Max(0, Math.Min(left_edge, _max_x));
		}
		
		public float TopEdge
		{
			get{return _top_edge;}
		}
		
		public void SetTopEdge(float top_edge)
		{
			_top_edge = Math.Max(0, Math.Min(top_edge, _max_y));
		}
		
		public float Scale
		{
			get{return _scale;}
		}

		public void SetScale(float scale, bool use_density = false)
		{
			if(use_density)
				scale *= _density * XDensityFactor;
				
			// Clamped to MinScaleX.._max_scale; if the two cross, the lower bound wins. The scroll
			// limits are then recomputed for the new scale.
			_scale = Math.Max(MinScaleX(), Math.Min(scale, _max_scale));
			SetMaxX(_scale * _width - Width);
			SetMaxY(_scale * _height - Height);
		}
		
		public override bool OnTouchEvent(MotionEvent ev)
		{
			// Action carries the pointer index in its upper bits, so the PointerDown case matches
			// only when the pointer at index 1 goes down, and PointerUp matches index 0 or 1;
			// other actions return false.
			switch(ev.Action)
			{
				case MotionEventActions.PointerDown + (1 << Android.Views.MotionEvent.ActionPointerIndexShift): 
					return Event2Down(ev);
				
				case MotionEventActions.PointerUp: 
				case MotionEventActions.PointerUp + (1 << Android.Views.MotionEvent.ActionPointerIndexShift): 
					return Event2Up(ev);
				
				case MotionEventActions.Up: 
					return EventUp(ev);
				
				case MotionEventActions.Down: 
					return EventDown(ev);
				
				case MotionEventActions.Move:
					if(ev.PointerCount == 1) 
					{
						SingleMove(ev);
					}
					else
					if(ev.PointerCount > 1) 
					{
						MultiMove(ev);
					}
					return true;
				
				default:
					return false;
			}
		}
		
		/// <summary>
		/// Scrolls as little as possible so the given content point lies in the middle third of the
		/// view. Example: Width 300, scale 2, x 400 becomes 800; with left edge 0, 800 &gt; 200, so
		/// the left edge becomes 600, subject to clamping.
		/// </summary>
		public void MinimalTo(float coor_x, float coor_y)
		{
			coor_x *= _scale;
			coor_y *= _scale;

			if(coor_x < _left_edge + Width / 3)
				SetLeftEdge(coor_x - Width / 3);
			if(coor_x > _left_edge + 2 * Width / 3)
				SetLeftEdge(coor_x - 2 * Width / 3);
				
			if(coor_y < _top_edge + Height / 3)
				SetTopEdge(coor_y - Height / 3);
			if(coor_y > _top_edge + 2 * Height / 3)
				SetTopEdge(coor_y - 2 * Height / 3);
		}

		public void Pause()
		{
			_is_running = false;
			// Relies on Resume having created _timer.
			_timer.Cancel();
			_watch.Stop();
		}
	
		// You might want to call Invalidate here to get a quick update.
		public void Resume()
		{
			// Taken before Start so that the first tick's delta excludes the paused span.
			_last_time = _watch.ElapsedMilliseconds;
			_watch.Start();
			_timer = new Timer();
			ViewTimerTask task = new ViewTimerTask(this);
			// First run and period both equal the scroll interval; each run hops to the UI thread.
			_timer.Schedule(task, _scroll_interval, _scroll_interval);			
			
			_is_running = true; 		// Set to true at end to entire pending event handlers don't run until we've done the rest of this code
		}
		
		public void SetZoomIn(bool zoom_in)
		{
			_zoom_in = zoom_in;
		}
		
		// You might want to call Invalidate here to get a quick update.
		public void ToggleZoom()
		{
			// If already at the target scale, this returns to the scale saved before the last
			// toggle. Scaling pivots on the last double tap or two-finger midpoint.
			float scale = _zoom_in ? _max_scale : MinScaleX();
			if(_scale == scale)
			{
				Scaling(_prev_scale/_scale);	
				return;
			}
			_prev_scale = _scale;
			
			Scaling(scale / _scale);
		}
		
		// Convert scaled and scrolled coordinates back to the original map coordinates.
		public void NominalCanvas(Canvas canvas)
		{
			// Undoes OnDraw's translate-then-scale in reverse order, so later drawing uses view
			// pixels again.
			canvas.Scale(1.0f/Scale, 1.0f/Scale);
			canvas.Translate(LeftEdge, TopEdge);
		}
		
		// Normally you would not call this as it is called by the timer.
		public void TimerCallback()
		{
			if(_is_running)
			{
				// Runs on the UI thread, posted by ViewTimerTask; the fling is advanced before the
				// long-press check, and each uses the same elapsed delta.
				long now = _watch.ElapsedMilliseconds;
				long delta = now - _last_time;
				ContinueScrolling(delta);
				CheckForLongPress(delta);
				_last_time = now;

				PostInvalidate();			// Pass the word on to the user thread
			}
		}
		
		private void Initialize(Context context, long scroll_interval)
		{
			_context = context;
			_scroll_interval = scroll_interval;
			
			_scale = _prev_scale = 1;
			_left_edge = _top_edge = 0;
			_last_x = _last_y = _orig_x = _orig_y = _speed_x = _speed_y = _accel = _old_dist = 0;
			_min_scale = 0.1f;
			_max_scale = 10;
			_width = _height = _max_x = _max_y = _mid_x = _mid_y = _real_left = _real_top = 0;
			_last_tap = _last_move = _last_check = 0;
			_is_move = _is_double = _was_moving  = _is_down = _is_long = _is_two = false;
			_last_time = 0;
			_zoom_in = true;
			
			DisplayMetrics metrics = new DisplayMetrics();
			// The context must be an Activity; a different Context type throws here.
			Activity app = (Activity) _context;
			app.WindowManager.DefaultDisplay.GetMetrics(metrics);
			_density = metrics.Density;
			_move_distance = _density * XMoveDistance;
		}
		
		// Scale needs to be large enough that the user can't scroll off the edge.
		private float MinScaleX()
		{
			// With no content size yet, only the configured minimum applies. Otherwise it takes
			// the smaller of the fit-width and fit-height ratios. Example: view 480×800, content
			// 960×1000 gives 0.5 and 0.8, so 0.5 unless _min_scale is larger.
			if(_width == 0 || _height == 0)
				return _min_scale;
				
			float xScale = this.Width/_width;
			float yScale = this.Height/_height;
			return (Math.Max(_min_scale, Math.Min(xScale, yScale)));
		}
		
		private float Distance(MotionEvent ev)
		{
			float x = ev.GetX(0) - ev.GetX(1);
			float y = ev.GetY(0) - ev.GetY(1);
			return FloatMath.Sqrt(x * x + y * y);	
		}

		/// <summary>
		/// dx is previous minus current, so dragging right lowers the left edge and content follows
		/// the finger. Speed is pixels per millisecond of event time; a zero time delta is skipped
		/// to avoid dividing by zero.
		/// </summary>
		private void SingleMove(MotionEvent ev)
		{		
			float dx = _last_x - ev.GetX();
			_last_x = ev.GetX();
			float dy = _last_y - ev.GetY();
			_last_y = ev.GetY();
			float delta = ev.EventTime - _last_move;
			if(_is_long)
			{
				OnLongMove(EvXToPixel(_last_x), EvYToPixel(_last_y));
			}
			else
			if(!_is_two && delta != 0)
			{
				if(dx != 0 || dy != 0)
				{
					_speed_x = dx/delta;
					_speed_y = dy/delta;
					
					float x = _last_x - _orig_x;
					float y = _last_y - _orig_y;
					if(FloatMath.Sqrt(x * x + y * y) >= _move_distance)
					{
						if(!_is_move)
						{
							// Fires only on the first move past the threshold; clearing _is_down
							// stops the long-press countdown.
							OnSingleMove(EvXToPixel(_last_x), EvYToPixel(_last_y));
						}
						_is_move = true;
						_is_down = false;
						Moving(dx, dy);
					}
					else
					{
						OnSingleHold(EvXToPixel(_last_x), EvYToPixel(_last_y));
					}
				}
			}
			_last_move = ev.EventTime;
		}
		
		/// <summary>
		/// The factor is the ratio of finger spacing since the last move, clamped so the resulting
		/// scale stays within range. Example: spacing 100 then 120 gives 1.2; a zero spacing
		/// becomes 1 so the next division is safe.
		/// </summary>
		private void MultiMove(MotionEvent ev)
		{
			float new_dist = Distance(ev);
			if(new_dist == 0)	new_dist = 1;
			float factor = new_dist / _old_dist;
			factor = Math.Max(MinScaleX()/_scale, Math.Min(factor, _max_scale/_scale));
			_old_dist = new_dist;
			_is_move = true;
			Scaling(factor);
		}
		
		private bool EventDown(MotionEvent ev)
		{
			// Taps are dispatched before _accel is cleared below, so they can tell a halted fling
			// (OnSingleStop) from a fresh touch.
			long tap = ev.EventTime;	// on KitKat the android.os.SystemClock.uptimeMillis() time base changed (boo!) so we must use the event times
			if(tap <= _last_tap + XDoubleTap)
			{
				DoubleTapDown(ev);
			}
			else
			{
				SingleTapDown(ev);
			}
			_orig_x = ev.GetX();
			_orig_y = ev.GetY();
			_last_move = _last_tap = tap;
			// Remembers whether this Down stopped a fling, so the following Up is reported as a
			// flick rather than a tap.
			_was_moving = _accel != 0;
			_speed_x = _speed_y = _accel = 0;
			_is_down = true;
			_is_move = false;
			_is_two = false;
			_last_check = 0;
			
			return true;
		}
		
		private void SingleTapDown(MotionEvent ev)
		{
			_last_x = ev.GetX();
			_last_y = ev.GetY();
			_is_double = false;
			if(_accel == 0)
			{
				OnSingleDown(EvXToPixel(_last_x), EvYToPixel(_last_y));		// must be called before calling OnSingleUp
			}
			else
			{
				OnSingleStop(EvXToPixel(_last_x), EvYToPixel(_last_y));
			}
		}
		
		private void DoubleTapDown(MotionEvent ev)
		{
			_mid_x = ev.GetX();
			_mid_y = ev.GetY();
			_real_left = _left_edge;
			_real_top = _top_edge;
			_is_double = true;
			if(_accel == 0)
				OnDoubleDown(EvXToPixel(_mid_x), EvYToPixel(_mid_y));		// must be called before calling OnDoubleUp
		}

		/// <summary>
		/// Starts a pinch: pivot is the finger midpoint, any fling stops, and _is_two keeps the
		/// single-finger drag, fling and tap logic off until the next Up or Down.
		/// </summary>
		private bool Event2Down(MotionEvent ev)
		{
			_old_dist = Distance(ev);
			if(_old_dist == 0)	_old_dist = 1;
			_mid_x = (ev.GetX(1) + ev.GetX(0)) / 2;
			_mid_y = (ev.GetY(1) + ev.GetY(0)) / 2;
			_real_left = _left_edge;
			_real_top = _top_edge;
			_speed_x = _speed_y = _accel = 0;

			_is_move = false;
			_is_down = false;
			_is_two = true;
			OnTwoDown(EvXToPixel(_mid_x), EvYToPixel(_mid_y));	// must be called before calling OnTwoUp

			return true;
		}
		
		private bool Event2Up(MotionEvent ev)
		{
			_speed_x = _speed_y = _accel = 0;
			OnTwoUp(EvXToPixel(ev.GetX()), EvYToPixel(ev.GetY()));

			return true;
		}
		
		/// <summary>
		/// A long press ends with the long-up hook. Otherwise, unless a pinch was active, release
		/// speed sets the fling: speed_x 1.2 and speed_y 1.6 give 2, so _accel is 0.004. Tap hooks
		/// receive the Down position, not the Up position; if the finger moved or a fling was
		/// interrupted, OnSingleFlick fires instead, even when the speed was too low to fling.
		/// </summary>
		private bool EventUp(MotionEvent ev)
		{
			_is_down = false;
			_last_check = 0;
			if(_is_long)
			{
				_is_long = false;
				if(_is_double)
				{
					OnLongDoubleUp(EvXToPixel(ev.GetX()), EvYToPixel(ev.GetY()));
				}
				else
				{
					OnLongSingleUp(EvXToPixel(ev.GetX()), EvYToPixel(ev.GetY()));
				}
			}
			else
			if(!_is_two)
			{
				if(_is_double)	
				{
					_accel = 0;
				}
				else
				{
					float speed = FloatMath.Sqrt(_speed_x * _speed_x + _speed_y * _speed_y);
					if(speed < XFlickSpeed)	speed = 0;
					_accel = speed/XFriction;
				}
				if(!_is_move && !_was_moving)
				{
					if(_is_double)	
					{
						OnDoubleUp(EvXToPixel(_orig_x), EvYToPixel(_orig_y));
					}
					else
					{
						OnSingleUp(EvXToPixel(_orig_x), EvYToPixel(_orig_y));
					}	
				}
				else
				{
					OnSingleFlick();
				}
			}
			_is_two = false;
			return true;
		}
		
		private void SetMaxX(float max_x)
		{
			// Content smaller than the view gives a limit of 0, pinning that edge.
			_max_x = Math.Max(0, max_x);
			SetLeftEdge(_left_edge);		// in case we are now outside the range
		}
		
		private void SetMaxY(float max_y)
		{
			_max_y = Math.Max(0, max_y);
			SetTopEdge(_top_edge);		// in case we are now outside the range
		}
		
		private float EvXToPixel(float ev_x)
		{
			// View pixels to content units. Example: edge 200, x 100, scale 2 gives 150.
			return (_left_edge + ev_x)/_scale;
		}

		private float EvYToPixel(float ev_y)
		{
			return (_top_edge + ev_y)/_scale;
		}
		
		private void CheckForLongPress(long delta)
		{
			// Adds tick time while the finger is down. _is_down is cleared at once so this fires
			// only once; _is_long is set in the posted action, so it becomes true on a later UI
			// turn.
			if(_is_down && !_is_long)
			{
				_last_check += delta;
				if(_last_check >= XLongPress)
				{
					_is_down = false;
					Activity app = (Activity) _context;
					app.RunOnUiThread(() =>
					{
						_is_long = true;
						OnLongDown(EvXToPixel(_last_x), EvYToPixel(_last_y));
					});
				}
			}
		}
		
		// Used to continue the map scrolling and change the scrolling speed.
		protected virtual void ContinueScrolling(long delta)
		{
			// Each axis moves by speed × delta, then decays toward zero by _accel × delta without
			// crossing it. Example: speed_x 1, _accel 0.004, delta 30 moves 30 pixels and leaves
			// 0.88.
			if(_accel != 0)
			{
				if(_speed_x != 0 || _speed_y != 0)
				{
					float x = delta * _speed_x;
					float y = delta * _speed_y;
					if(x != 0 || y != 0)
						Moving(x, y);
	
					if(_speed_x > 0)
					{
						_speed_x -= _accel * delta;
						if(_speed_x < 0)	_speed_x = 0;
					}
					else
					if(_speed_x < 0)
					{
						_speed_x += _accel * delta;
						if(_speed_x > 0)	_speed_x = 0;
					}
					if(_speed_y > 0)
					{
						_speed_y -= _accel * delta;
						if(_speed_y < 0)	_speed_y = 0;
					}
					else
					if(_speed_y < 0)
					{
						_speed_y += _accel * delta;
						if(_speed_y > 0)	_speed_y = 0;
					}
				}
			}
			if(_speed_x == 0 && _speed_y == 0)	
				_accel = 0;
		}
		
		protected override void OnDraw(Canvas canvas) 
		{	
			base.OnDraw(canvas);
			// Translating before scaling keeps the offsets in scaled pixels; subclasses call base
			// and then draw in content units.
			canvas.Translate(-_left_edge, -_top_edge);
			canvas.Scale(_scale, _scale);
		}
		
		protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
		{
			base.OnLayout(changed, left, top, right, bottom);
			// A layout change stops any fling and re-clamps to the new view size.
			_speed_x = _speed_y = _accel = 0;
			SetScale(_scale);
		}

		protected virtual void Moving(float move_x, float move_y)
		{
			SetLeftEdge(_left_edge + move_x);
			SetTopEdge(_top_edge + move_y);		
		}
		
		protected virtual void Scaling(float factor)
		{
			SetScale(_scale * factor);
	
			// Keeps the content under the pivot fixed: new offset = factor × (mid + old) − mid.
			// Example: mid 100, old 0, factor 2 gives 100.
			_real_left = factor * (_mid_x + _real_left) - _mid_x;
			SetLeftEdge(_real_left);
	
			_real_top = factor * (_mid_y + _real_top) - _mid_y;
			SetTopEdge(_real_top);
		}
		
		protected virtual void OnTwoDown(float pixel_x, float pixel_y)
		{
		}
		
		protected virtual void OnTwoUp(float pixel_x, float pixel_y)
		{
		}
		
		protected virtual void OnSingleDown(float pixel_x, float pixel_y)
		{
		}
		
		protected virtual void OnSingleStop(float pixel_x, float pixel_y)
		{
		}
		
		protected virtual void OnSingleHold(float pixel_x, float pixel_y)
		{
		}
		
		protected virtual void OnSingleMove(float pixel_x, float pixel_y)
		{
		}
		
		protected virtual void OnSingleFlick()
		{
		}
	
		protected virtual void OnSingleUp(float pixel_x, float pixel_y)
		{
		}
		
		protected virtual void OnDoubleDown(float pixel_x, float pixel_y)
		{
		}
		
		protected virtual void OnDoubleUp(float pixel_x, float pixel_y)
		{
		}
		
		protected virtual void OnLongDown(float pixel_x, float pixel_y)
		{
		}
		
		protected virtual void OnLongMove(float pixel_x, float pixel_y)
		{
		}
		
		protected virtual void OnLongSingleUp(float pixel_x, float pixel_y)
		{
		}
		
		protected virtual void OnLongDoubleUp(float pixel_x, float pixel_y)
		{
		}
		
		/// <summary>
		/// Runs on the Java timer thread and only forwards the tick to the UI thread.
		/// </summary>
		private class ViewTimerTask : TimerTask
		{
			private TScrollView _view;
	
			public ViewTimerTask(TScrollView view)
			{
				_view = view;
			}
	
			public override void Run()
			{
				((Activity) _view._context).RunOnUiThread(_view.TimerCallback);
			}
		}
	}
}
