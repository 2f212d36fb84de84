/*
 * A scrolling hex-map view that draws a chart bitmap, a marker on the selected ("hot") hex, and
 * either a multi-hex walk or a single fly line starting at the "warm" hex. A tap moves both warm
 * and hot to the touched hex. A long press starts either a poke or a drag, depending on the
 * IsValid callbacks. During a drag, long moves grow or cut _walk through AddWalk, and lifting the
 * finger fires OnDrag or OnPoke. OnDraw paints the bitmap and walk first and the hot marker last.
 * Every draw helper overwrites the shared scratch buffers _walk_points and _polygon. The bitmap
 * fields are static and shared by all instances, and Startup finds its bitmap only if
 * SetChartBitmap has registered the file name first.
 */
using Android.Content;
using Android.Graphics;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace VELRINIX
{
// ##########################
// class ChartView : Geometry
// ##########################
public class ChartView : Geometry
{
	// ---------------------------
	// private data member objects
	// ---------------------------
	private bool       _hot_on = true;
	/// <summary>
	/// Red two-pixel outline used for both forms of the hot marker: the large circle during a drag
	/// or poke, and the hex outline otherwise.
	/// </summary>
	private Paint      _hot_pen;
	private Paint      _hex_pen;
	/// <summary>
	/// Stopwatch time in milliseconds at which NewHot last changed the hot hex.
	/// </summary>
	private long       _last;
	/// <summary>
	/// Read from the IsFly callback at a long press. When set, the walk holds one hex and is drawn
	/// as a single fly line rather than a path.
	/// </summary>
	private bool       _is_fly;
	/// <summary>
	/// True from a long press that IsValid(false) accepts until the finger lifts. It gates AddWalk
	/// and selects the circle hot marker.
	/// </summary>
	private bool       _is_bighot;
	private bool       _is_poke;
	/// <summary>
	/// Seven x,y pairs (NumPoints), filled by HotHex with the hot hex's outline.
	/// </summary>
	private float[]    _points   = new float[14];
	private float[]    _points_4 = new float[8];
	private float[]    _points_5 = new float[10];
	private HexCoor    _thex     = new HexCoor(-1, -1);
	private HexCoor    _tadj     = new HexCoor(-1, -1);
	private Chart      _chart;
	private Path       _polygon = new Path();
	private Stopwatch  _watch   = new Stopwatch();
	/// <summary>
	/// Shared by every ChartView. It may be decoded at reduced resolution, in which case
	/// _chart_scaling records the factor that restores full size.
	/// </summary>
	private static Bitmap _image;
	private static int    _chart_scaling;
	/// <summary>
	/// Covers the whole bitmap and is used as both the source and destination rectangle, so the
	/// image is drawn one to one before any canvas scaling.
	/// </summary>
	private static Rect   _window;
	
	// -------------------------
	// protected data member objects
	// -------------------------
	protected Paint        _fill_paint;
	protected Paint        _stroke_paint;
	protected Paint        _fly_paint;
	protected Paint        _intercept_paint;
	protected Paint        _dogfight_paint;
	protected Paint        _fillshadow_paint;
	protected Paint        _strokeshadow_paint;
	/// <summary>
	/// The selected hex. NewHot, ScrollTo and Startup update it in place through Set.
	/// </summary>
	protected HexCoor      _hot  = new HexCoor(0, 0);
	/// <summary>
	/// Hex under the last tap or long press. It is the start of the walk and is never stored in
	/// _walk itself.
	/// </summary>
	protected HexCoor      _warm = new HexCoor(0, 0);
	/// <summary>
	/// Hexes after _warm, each adjacent to the one before it.
	/// </summary>
	protected List<HexCoor> _walk = new List<HexCoor>();
	/// <summary>
	/// Reusable screen points. DrawPath writes count+1 entries, so a walk must stay below
	/// WalkPoints hexes.
	/// </summary>
	protected PointF[]     _walk_points = new PointF[WalkPoints];
	
	// -------------------------
	// constants
	// -------------------------
	private const int NumPoints  =  7;
	private const int WalkPoints = 16 * 640;
	private const int HotInterval = 500;

	// ------------
	// event fields
	// ------------
	public event Action OnPeek;
	public event Action OnSelect;
	public event Action OnDrag;
	public event Action OnPoke;
	/// <summary>
	/// Asked once per long press whether the coming drag is a single-hex fly.
	/// </summary>
	public event Func<bool>  IsFly;
	/// <summary>
	/// Called with true to ask whether a poke is allowed on a hex other than the hot one, and with
	/// false to ask whether a drag may start.
	/// </summary>
	public event Func<bool, bool>  IsValid;

	// ------------------------------
	// private Methods
	// ------------------------------
		// ---------
		// Initialize
		// ---------
		private void Initialize()
		{
			// -------------------
			// create accessory objects
			// -------------------
			_hot_pen = new Paint();
			_hot_pen.Color = Color.Rgb(  255,   0, 0);
			_hot_pen.StrokeWidth = 2;
			_hot_pen.SetStyle(Android.Graphics.Paint.Style.Stroke);
	
			_hex_pen = new Paint();
			_hex_pen.Color = Color.Rgb(255, 255, 255);
			_hex_pen.StrokeWidth = 1;
			_hex_pen.SetStyle(Android.Graphics.Paint.Style.Stroke);
			
			_fill_paint = new Paint();
			_fill_paint.Color = Color.Rgb(128, 128, 128);
			_fill_paint.StrokeWidth = 3;
			_fill_paint.SetStyle(Paint.Style.Fill);

			_stroke_paint = new Paint();
			_stroke_paint.Color = Color.Rgb(128, 128, 128);
			_stroke_paint.StrokeWidth = 3;
			_stroke_paint.SetStyle(Paint.Style.Stroke);

			_fly_paint = new Paint();
			_fly_paint.Color = Color.Rgb(128, 128, 128);
			_fly_paint.StrokeWidth = 2;
			_fly_paint.SetStyle(Paint.Style.Fill);

			_fillshadow_paint = new Paint();
			_fillshadow_paint.Color = Color.Rgb(0, 0, 0);
			_fillshadow_paint.StrokeWidth = 2;
			_fillshadow_paint.SetStyle(Paint.Style.Fill);

			_strokeshadow_paint = new Paint();
			_strokeshadow_paint.Color = Color.Rgb(0, 0, 0);
			_strokeshadow_paint.StrokeWidth = 2;
			_strokeshadow_paint.SetStyle(Paint.Style.Stroke);

			_intercept_paint = new Paint();
			_intercept_paint.Color = Color.Rgb(235, 235, 0);
			_intercept_paint.StrokeWidth = 2;
			_intercept_paint.SetStyle(Paint.Style.Fill);

			_dogfight_paint = new Paint();
			_dogfight_paint.Color = Color.Rgb(235, 235, 0);
			_dogfight_paint.StrokeWidth = 2;
			_dogfight_paint.SetStyle(Paint.Style.Stroke);

			// Every PointF is created once up front, so the draw methods only mutate X and Y and
			// allocate nothing per frame.
			for(int i = 0; i < WalkPoints; i++)
			{
				_walk_points[i] = new PointF();
			}
				
			// -------------------
			// start the watch
			// -------------------
			_watch.Start();
		}

		// ------------
		// GetScrollTo
		// ------------
		private void GetScrollTo(HexCoor hex, out float xto, out float yto)
		{
			// Converts the hex centre from chart units to scaled pixels, then subtracts half the
			// view size so the hex lands mid-view. For example, x=300, Scale 2 and Width 800 give
			// xto = 600 - 400 = 200.
			float x = Xoffset(hex);
			float y = Yoffset(hex);
			xto = Scale * x - Width/2;
			yto = Scale * y - Height/2;
		}
		
		// ---------
		// AddWalk
		// ---------
		private void AddWalk(HexCoor hex)
		{
			// -----------------------
			// find out if is a valid point 
			// -----------------------
			if((_is_fly)) { _walk.Clear();  _walk.Add(hex);  return; }
			// In fly mode the walk is reduced to just the newest hex, with no adjacency check.
			if(_walk.Count != 0)
			{
				HexCoor last_hex = _walk[_walk.Count - 1];
				// A hex is taken only if it differs from the current end and is adjacent to it;
				// repeated or skipped hexes from fast moves are ignored.
				if( ! hex.Equals(last_hex) && Direction.FromTo(last_hex, hex) != DirectionValue.NoDir)
				{
					// Moving back onto the start hex cancels the whole walk.
					if(hex.Equals(_warm)) { _walk.Clear();  return; }
					int ih;
					// Searches every entry except the last. If the hex is found there, the walk is
					// cut from that index to the end, so [A,B,C,D] followed by B leaves [A].
					// Otherwise the hex is appended.
					for(ih = 0; ih < _walk.Count-1; ih++)
						if(hex.Equals(_walk[ih])) break;
					if(ih == _walk.Count-1) { _walk.Add(hex); }
					else
					{ for(;  ih < _walk.Count;  ) { _walk.RemoveAt(ih); } }
				}
			}
			else if( ! hex.Equals(_warm) && Direction.FromTo(_warm, hex) != DirectionValue.NoDir)
			{
				_walk.Add(hex);
			}
		}
	
		// ---------
		// TrimWalk
		// ---------
		private void TrimWalk(int count, bool trim)
		{
			// -----------------------
			// find out if anything to trim 
			// -----------------------
			if(trim)
			{
				// ---------
				// start has an easy delta
				// ---------
				float dx1 = _walk_points[1].X - _walk_points[0].X;
				// With trim set, the start point moves HexWidth/3 toward the next point. For
				// HexWidth 60 on a 120-pixel horizontal segment that is 120*60/360 = 20 pixels,
				// which keeps the line clear of the hot marker.
				float dy1 = _walk_points[1].Y - _walk_points[0].Y;
				float H1  = (float) Math.Sqrt(dx1 * dx1 + dy1 * dy1);
				_walk_points[0].X += dx1 * HexWidth / (3*H1);
				_walk_points[0].Y += dy1 * HexWidth / (3*H1);
			}
	
			// ---------
			// end  requires looking back
			// ---------
			float dx2 = _walk_points[count-1].X - _walk_points[count-2].X;
			float dy2 = _walk_points[count-1].Y - _walk_points[count-2].Y;
			float H2  = (float) Math.Sqrt(dx2 * dx2 + dy2 * dy2);
			_walk_points[count-1].X -= dx2 * HexWidth / (8*H2);
			_walk_points[count-1].Y -= dy2 * HexWidth / (8*H2);
		}
	
		// ---------------
		// DrawFlightSym
		// ---------------
		private void DrawFlightSym(Canvas canvas, Paint paint, float start_x, float start_y, float end_x, float end_y, DrawFlyValue fly, int x_off=0, int y_off=0)
		{
			// Attack puts a diamond on the end point and Land a circle. Every other value gets an
			// arrowhead pointing at the end; Patrol also gets a reversed arrowhead at the start.
			if     (fly == DrawFlyValue.Attack) { DrawDiamond(canvas, paint, end_x, end_y, x_off, y_off); }
			else if(fly == DrawFlyValue.Land  ) { DrawCircle(canvas, paint, end_x, end_y, x_off, y_off);  }
			else                                { DrawArrow(canvas,paint,start_x, start_y, end_x, end_y, x_off, y_off);  }
			
			// -----------------------
			// double for patrol
			// -----------------------
			if(fly == DrawFlyValue.Patrol) { DrawArrow(canvas,paint,end_x, end_y, start_x, start_y, x_off, y_off); }
		}
		
		// -------
		// DrawArrow
		// -offsets are for shadow -
		// -------
		private void DrawArrow(Canvas canvas, Paint pen, float from_x, float from_y, float to_x, float to_y, int x_off=0, int y_off=0)
		{
			double dy = to_y - from_y;
			double dx = to_x - from_x;
			
			// Adding 90° turns the sin/cos terms below into -cos and -sin of the line angle ±20°.
			// Each side point therefore lies 20 pixels back along the line, rotated 20°. For a
			// line pointing right, the two points are (x-18.8, y∓6.8).
			double theta1 = Math.Atan2(dy, dx);
			double theta2 = Math.PI / 2;
			double theta  = theta1 + theta2;
			
			double phi   = Math.PI / 9;
			
			double H = 20;
			
			_polygon.Reset();
			float x = to_x + x_off;
			float y = to_y + y_off;
			_polygon.MoveTo(x, y);
			_polygon.LineTo(x - (float)(Math.Sin(theta+phi)*H), y + (float)(Math.Cos(theta+phi)*H));
			_polygon.LineTo(x - (float)(Math.Sin(theta-phi)*H), y + (float)(Math.Cos(theta-phi)*H));
			_polygon.LineTo(x, y);
			_polygon.Close();
			canvas.DrawPath(_polygon, pen);
		}

		// ---------
		// DrawDiamond
		// ---------
		private void DrawDiamond(Canvas canvas, Paint pen, float to_x, float to_y, int x_off=0, int y_off=0)
		{
			// D is the half-diagonal, so the diamond spans 28 pixels in each direction around the
			// offset point.
			float D = 14;
			float x = to_x + x_off;
			float y = to_y + y_off;
			_polygon.Reset();
			_polygon.MoveTo(x,   y-D);
			_polygon.LineTo(x+D, y  );
			_polygon.LineTo(x,   y+D);
			_polygon.LineTo(x-D, y  );
			_polygon.LineTo(x,   y-D);
			_polygon.Close();
			canvas.DrawPath(_polygon, pen);
		}
		
		// ---------
		// DrawCircle
		// ---------
		private void DrawCircle(Canvas canvas, Paint pen, float to_x, float to_y, int x_off=0, int y_off=0)
		{
			float R = 14;
			canvas.DrawCircle(to_x + x_off, to_y+y_off, R, pen);
		}
		
		// ---------
		// DrawWalk
		// ---------
		private void DrawWalk(Canvas canvas)
		{
			// Trim is passed only when the walk starts on the hot hex, so the line leaves the
			// outline drawn around that hex.
			if(!_is_fly)
			{
				DrawPath(
					canvas, 
					Xoffset(_warm), 
					Yoffset(_warm), 
					_walk, 
					_warm == _hot
				);
			}
			else if(_walk.Count != 0)
			{
				DrawFly(
					canvas, 
					Xoffset(_warm), 
					Yoffset(_warm), 
					Xoffset(_walk[0]), 
					Yoffset(_walk[0]), 
					_warm == _hot, 
					_fly_paint
				);
			}
		}
	
	
		// ------------------
		// ShadowCalc
		// ------------------
		private void ShadowCalc(float start_x, float start_y, float end_x, float end_y, out int x_off, out int y_off)
		{
			// The shadow defaults to 2 pixels down and right. For a line running down-right or
			// up-left, one component is dropped: steep lines shift only sideways and shallow ones
			// only down. For example, dx=3 and dy=10 keep only the x shift, so the shadow stays
			// visible beside the line.
			x_off = 2;
			y_off = 2;
			double dx = end_x - start_x;
			double dy = end_y - start_y;
			if     (dx > 0 && dy > 0) { if(dy > dx) { y_off = 0; } else { x_off = 0; } }
			else if(dx < 0 && dy < 0) { if(dy > dx) { x_off = 0; } else { y_off = 0; } }
		}
	
		// ---------
		// DrawCircleHot
		// ---------
		/// <summary>
		/// Draw hot layer as a circle
		/// </summary>
		private void DrawCircleHot(Canvas canvas)
		{
			HexCoor hex = _warm;
			// During a drag, the 72-pixel circle follows the end of the walk instead of staying on
			// the start hex.
			if(_walk.Count != 0) { hex = _walk[_walk.Count - 1]; }
	
			float xcenter = Xoffset(hex);
			float ycenter = Yoffset(hex);
			canvas.DrawCircle(xcenter, ycenter, 72, _hot_pen);
		}
		/// <summary>
		/// Draw hot layer as a hex outline
		/// </summary>
		private void DrawPolygonHot(Canvas canvas)
		{
			// hn is HotHex's point count. Only the first hn-1 points are joined, and Close runs
			// back to point 0.
			int hn = HotHex(_points, _hot);
			_polygon.Reset();
			_polygon.MoveTo(_points[0], _points[1]);
			for(int i = 1; i < hn-1; i++) { _polygon.LineTo(_points[2*i], _points[2*i+1]); }
			_polygon.Close();
			canvas.DrawPath(_polygon, _hot_pen);
		}
		
		// ------------------
		// touch overrides
		// ------------------
		protected override void OnSingleUp(float pixel_x, float pixel_y)
		{
			base.OnSingleUp(pixel_x, pixel_y);
			// The tapped hex becomes _warm and then goes through NewHot, which fires OnPeek only
			// if the hex changed.
			Coordinates((int) pixel_x, (int) pixel_y, ref _warm);
			NewHot(_warm);
		}
		protected override void OnDoubleUp(float pixel_x, float pixel_y)
		{
			base.OnSingleUp(pixel_x, pixel_y);
			if(OnSelect != null) { OnSelect(); }
		}
		protected override void OnLongDown(float pixel_x, float pixel_y)
		{
			base.OnLongDown(pixel_x, pixel_y);
			Coordinates((int) pixel_x, (int) pixel_y, ref _warm);
			// Pressing a non-hot hex that IsValid(true) accepts enters poke mode and skips any
			// drag setup.
			if(!_warm.Equals(_hot) && IsValid != null && IsValid(true)) { _is_poke = true;  return; }

			if(IsValid != null && IsValid(false))
			{
				if(IsFly != null) { _is_fly = IsFly(); }
				_is_bighot = true;
			}
		}
		protected override void OnLongMove(float pixel_x, float pixel_y)
		{
			base.OnLongMove(pixel_x, pixel_y);
			if(_is_bighot)
			{
				HexCoor hex = new HexCoor(-1, -1);
				int x = (int) pixel_x;
				int y = (int) pixel_y;
				Coordinates(x, y, ref hex);
				
				// Only hexes for which Inside accepts the touch point reach AddWalk.
				if(Inside(x, y, hex))   { AddWalk(hex); }
			}
		}
		protected override void OnLongSingleUp(float pixel_x, float pixel_y)
		{
			base.OnLongSingleUp(pixel_x, pixel_y);
	
			// The drag check comes first. Both flags are cleared before their event fires, so a
			// handler sees the view already out of that mode.
			if(_is_bighot)
			{
				_is_bighot = false;
				if(OnDrag != null) { OnDrag(); } return;
			}

			if(_is_poke) 
			{ _is_poke = false;  if(OnPoke != null) { OnPoke(); } return; }
		}
		protected override void OnDraw(Canvas canvas)
		{
			base.OnDraw(canvas);
			// The bitmap and walk come first so that the hot marker is drawn on top.
			Redraw(canvas);
	
			DrawHot (canvas);
		}

	// ------------------------
	// protected Methods
	// ------------------------
		protected virtual void Redraw(Canvas canvas)
		{
			if(_image != null)
			{
				// A bitmap decoded with a sample size is smaller than the chart. Scaling the
				// canvas by _chart_scaling restores its size, and Save/Restore keep that scale
				// from affecting the walk drawn next.
				if(_chart_scaling != 1)
				{
					canvas.Save();
					canvas.Scale(_chart_scaling, _chart_scaling);
					canvas.DrawBitmap(_image, _window, _window, null);
					canvas.Restore();
				}
				else { canvas.DrawBitmap(_image, _window, _window, null); }
			}
			DrawWalk(canvas);
		}

		/// <summary>
		/// Draw the hot marker
		/// </summary>
		protected void DrawHot(Canvas canvas)
		{
			if(_is_bighot || _is_poke) { DrawCircleHot(canvas); return;  }
			// While no drag or poke is active, the outline shows only when _hot_on is set.
			// HotTimer flips that flag, so the outline blinks.
			if(_hot_on) { DrawPolygonHot(canvas); }
		}

		/// <summary>
		/// override done before being seen
		/// </summary>
		protected override void OnLayout(bool changed, int left, int top, int right, int bottom) 
		{ base.OnLayout(changed, left, top, right, bottom);  ScrollTo(_hot); }

		/// <summary>
		/// Draw Intercept symbol as a circle
		/// </summary>
		protected void DrawIntercept(Canvas canvas, float center_x, float center_y, Paint paint)
		{
			int x_off = 2;
			int y_off = 2;
			// The radius is one hex height. The black outline drawn 2 pixels down-right acts as
			// the shadow.
			float R   = HexHeight;
			canvas.DrawCircle(center_x + x_off, center_y + y_off, R, _strokeshadow_paint);
			canvas.DrawCircle(center_x        , center_y        , R, paint);
		}

		// ---------
		// DrawFly
		// ---------
		/// <summary>
		/// Draw fly
		/// </summary>
		protected void DrawFly(Canvas canvas, float start_x, float start_y, float end_x, float end_y, bool trim, Paint paint, DrawFlyValue fly = DrawFlyValue.FlyTo)
		{
			// A zero-length line has no direction, and TrimWalk would divide by zero.
			if(start_x == end_x && start_y == end_y) { return; }
			int x_off, y_off;
			ShadowCalc(start_x, start_y, end_x, end_y, out x_off, out y_off);
			
			_walk_points[0].X = start_x + x_off;
			_walk_points[0].Y = start_y + y_off;
			_walk_points[1].X = end_x   + x_off;
			_walk_points[1].Y = end_y   + y_off;
			TrimWalk(2, trim);
			canvas.DrawLine(
				_walk_points[0].X, 
				_walk_points[0].Y,
				_walk_points[1].X,
				_walk_points[1].Y,
				_fillshadow_paint  
			);
			DrawFlightSym(canvas, _fillshadow_paint, start_x, start_y, end_x, end_y, fly, x_off, y_off);
	
			// The shadow offsets are subtracted from the already-trimmed points, so the main line
			// reuses the shadow's endpoints without trimming again. The symbols use the untrimmed
			// ends.
			_walk_points[0].X -= x_off;
			_walk_points[0].Y -= y_off;
			_walk_points[1].X -= x_off;
			_walk_points[1].Y -= y_off;
			canvas.DrawLine(
			 	_walk_points[0].X, 
				_walk_points[0].Y,
				_walk_points[1].X,
				_walk_points[1].Y,
				paint  
			);
			DrawFlightSym(canvas, paint, start_x, start_y, end_x, end_y, fly, 0, 0);
		}
	
	
		// ---------
		// DrawPath
		// ---------
		/// <summary>
		/// Draw template path
		/// </summary>
		protected void DrawPath(Canvas canvas, float start_x, float start_y, List<HexCoor> path, bool trim)
		{
			int count = path.Count;
			if(count == 0) return;
			
			// Slot 0 holds the start pixel and slots 1..count hold hex centres, so count+1 points
			// are drawn.
			_walk_points[0].X = start_x;
			_walk_points[0].Y = start_y;
			for(int i = 0;  i < count; i++)
			{
				HexCoor hex = path[i];
				_walk_points[i+1].X = Xoffset(hex);
				_walk_points[i+1].Y = Yoffset(hex);
			}
			TrimWalk(count+1, trim);
			_polygon.Reset();
			for(int i = 0; i < count+1; i++)
			{
				if(i == 0) { _polygon.MoveTo(_walk_points[i].X, _walk_points[i].Y); }
				else       { _polygon.LineTo(_walk_points[i].X, _walk_points[i].Y); }
			}
			canvas.DrawPath(_polygon, _stroke_paint);
			// A single hex takes its arrow direction from the start point. Longer paths use the
			// last two hexes, measured between untrimmed centres.
			if( count == 1)
			{
				DrawArrow(canvas, _fill_paint, start_x, start_y, Xoffset(path[count-1]), Yoffset(path[count-1]));
				return;
			}
			else if(count > 1)
			{
				DrawArrow(canvas, _fill_paint, Xoffset(path[count-2]), Yoffset(path[count-2]), Xoffset(path[count-1]), Yoffset(path[count-1]));
			}
		}
	
	
		// ---------
		// DrawPath
		// ---------
		/// <summary>
		/// Draw closed path
		/// </summary>
		protected void DrawPath(Canvas canvas, List<HexCoor> path, bool trim)
		{
			int count = path.Count;
			// At least two hexes are needed, because the arrow is aimed from path[count-2] to
			// path[count-1].
			if(count <= 1) return;

			for(int i = 0;  i < count; i++)
			{
				HexCoor hex = path[i];
				_walk_points[i].X = Xoffset(hex);
				_walk_points[i].Y = Yoffset(hex);
			}
			TrimWalk(count, trim);
			_polygon.Reset();
			for(int i = 0; i < count; i++)
			{
				if(i == 0) { _polygon.MoveTo(_walk_points[i].X, _walk_points[i].Y); }
				else       { _polygon.LineTo(_walk_points[i].X, _walk_points[i].Y); }
			}
			canvas.DrawPath(_polygon, _stroke_paint);
			DrawArrow(canvas, _fill_paint, Xoffset(path[count-2]), Yoffset(path[count-2]), Xoffset(path[count-1]), Yoffset(path[count-1]));
		}

	// ---------------
	// public Methods
	// ---------------

		// ---------
		// Construct
		// ---------
		public ChartView(Chart chart, Context context) : base(chart, context) 
		{ _chart = chart;  Initialize(); }

		// ------
		// Hot get
		// ------
		public HexCoor Hot { get { return _hot; } }
		public HexCoor Warm { get { return _warm; } }

		// ------
		// NewHot
		// ------
		public virtual void NewHot(HexCoor hex)
		{
			// Only a real change resets the blink to visible, stamps the time and fires OnPeek.
			if(hex != _hot)
			{
				_hot.Set(hex);
				_hot_on = true;
				_last = _watch.ElapsedMilliseconds;
				if(OnPeek != null) { OnPeek(); }
			}
		}
		
		// --------------
		// SetChartBitmap
		// --------------
		public void SetChartBitmap(string filename, int id)
		{ if(!_chart_bitmap.ContainsKey(filename)) {_chart_bitmap.Add(filename, id);} }
	
		// -------------
		// SetMainBitmap
		// -------------
		public void SetMainBitmap(int id, int scale)
		{
			// The old bitmap is dropped and memory collected before decoding, so both images are
			// not held at once.
			if(_image != null) { _image = null;  GC.Collect(); }

			BitmapFactory.Options opts = new BitmapFactory.Options();
			// InScaled is false so the decoded pixels are not resized for screen density.
			opts.InScaled = false;
			_chart_scaling = 1;
			// Each failed decode doubles the sample size, trying 2, 4 and then 8. On success the
			// scale argument is folded in. For example, success at sample size 2 with scale 1
			// leaves _chart_scaling at 2, which Redraw uses to draw the half-size image at full
			// size.
			while(_image == null && _chart_scaling < 16) 
			{
				try
				{
					_image = BitmapFactory.DecodeResource(Resources, id, opts);
					_chart_scaling *= scale;
					Console.WriteLine("SetMainBitmap {0}", _chart_scaling);
					break;
				}
				catch
				{
					_chart_scaling *= 2;
					opts.InSampleSize = _chart_scaling;
				}

			}

			_window = new Rect(0, 0, _image.Width, _image.Height);
		}

		// ---------
		// Startup
		// ---------
		private static Dictionary<string, int> _chart_bitmap = new Dictionary<string, int>();
		private static string _filename = "";
		public void Startup(string filename, HexCoor hex)
		{
			// The bitmap is reloaded only when the file name changes. An unregistered name or a
			// failed decode leaves _image null.
			if(_filename != filename)
			{
				_filename = filename;
				try
				{
					int id = _chart_bitmap[_filename];
					SetMainBitmap(id, 1);
				}
				catch { _image = null; }
			}

			
			if(hex.IsValid()) { _hot.Set(hex); }
			if(_image != null)
			{
				// The view's content size is the full chart size, that is, the decoded size times
				// the sampling factor.
				SetWidth (_chart_scaling * _image.Width);
                SetHeight( _chart_scaling * _image.Height);
			}
			SetScale(1, false);

			ScrollTo(_hot);
		}
		
		// --------------
		// ScrollTo
		// --------------
		public void ScrollTo(HexCoor hex, bool center=false)
		{
			// ---------------
			// find scroll position
			// ---------------
			float xto, yto;
			// Scrolls so that hex is centred, then makes it the hot hex directly. Unlike NewHot,
			// this raises no OnPeek and does not reset the blink.
			GetScrollTo(hex, out xto, out yto);
			
			// ---------------
			// scroll there
			// ---------------
			SetLeftEdge(xto);
			SetTopEdge (yto);
			_hot.Set(hex);
		}
		
		//-----------
		// HotTimer
		//-----------
		public bool HotTimer()
		{
			// Each call flips the hot outline's visibility, and the method returns true.
			_hot_on = !_hot_on;
			return true;   
		}
		
		// -----------
		// Walk
		// -----------
		public List<HexCoor> Walk 
		{
			get { return _walk; }
			// Replacing the list changes what AddWalk extends and what DrawWalk draws.
			set { _walk = value; }
		}

	// ---------
	// Static
	// ---------
		
		// ----------
		// DrawShadow
		// ----------
		public static void DrawShadow(Canvas canvas, string text, float xcoor, float ycoor, int delta, Paint paint) 
		{
			// The caller's paint is borrowed: it is set to black for three offset copies, down and
			// to the right by delta, and then its colour is restored for the top copy.
			Color clr = paint.Color;
			paint.Color = Android.Graphics.Color.Black;
			
			canvas.DrawText(text, xcoor + delta, ycoor        , paint);
			canvas.DrawText(text, xcoor + delta, ycoor + delta, paint);
			canvas.DrawText(text, xcoor        , ycoor + delta, paint);

			paint.Color = clr;
			
			canvas.DrawText(text, xcoor        , ycoor        , paint);
		}
	} // end of class ChartView
} // end of namespace VELRINIX
