/*
 * Draws a status strip: a bitmap tiled across the view, then one text line with the turn, the
 * scenario clock, sea depth and clutter names for the current hex, and the hex coordinates. OnDraw
 * scales the canvas so the bitmap height fills the view height before drawing. Location changes
 * the hex shown and schedules a redraw. The text is rebuilt in a reused StringBuilder on every
 * draw.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Views;
using System.Text;
using Classic;

namespace VELRINIX
{
	public class ChartStatus : View
	{
		private const int StatusBarHeight = 40;

		private Context _context;

		private Scenario _scenario;

        private HexCoor _hex_coor = new HexCoor(0, 0);

        private Rect _status_src = new Rect();

        private RectF _status_dest = new RectF();

		private Bitmap _status_bar;

        private Paint _font;

        /// <summary>
        /// InScaled false keeps the bitmap at its stored pixel size instead of adjusting it for
        /// screen density.
        /// </summary>
        private Android.Graphics.BitmapFactory.Options _options = new Android.Graphics.BitmapFactory.Options() { InScaled = false };

        private StringBuilder _builder = new StringBuilder();

        private const int XMargin = 10;

		private const int YMargin = 4;

		public ChartStatus(Context context, Scenario scenario)
            : base(context)
		{
			this._context = context;
			this._scenario = scenario;

            _font = new Paint();
			this._font.Color = Android.Graphics.Color.Black;
			this._font.TextSize = 12f;
			this._font.AntiAlias = true;

            _status_bar = BitmapFactory.DecodeResource(Resources, Resource.Drawable.mileage, _options);
		}

		private void DrawStatus(Canvas canvas)
		{
            // Tiles the bitmap left to right from x = 0 until x reaches the view width; the last
            // tile may extend past the edge.
            for (float x = 0.0F; x < base.Width; x += _status_bar.Width)
            {
                _status_src.Set(0, 0, _status_bar.Width, _status_bar.Height);
                _status_dest.Set(x, 0, x + _status_bar.Width, _status_bar.Height);
                canvas.DrawBitmap(_status_bar, _status_src, _status_dest, null);
            }
            DrawMessage(canvas);
		}

        private void DrawMessage(Canvas canvas)
		{
			this._builder.Clear();
			// Once the current turn passes the maximum, an end-of-scenario label replaces the turn
			// counter; for example, turn 21 of 20 shows End of Scenario.
			if (this._scenario.CurrentTurn > this._scenario.MaximumTurn)
			{
				this._builder.AppendFormat("End of Scenario, ", new object[0]);
			}
			else
			{
				// An asterisk after the maximum marks a scenario that can end early, for example
				// Turn 3 of 20*.
				this._builder.AppendFormat("Turn {0} of {1}{2}, ", this._scenario.CurrentTurn, this._scenario.MaximumTurn, (this._scenario.HasEarlyTermination() ? "*" : ""));
			}
			Time currentTime = this._scenario.CurrentTime;
			this._builder.AppendFormat("Day {0} Time {1:d2}:{2:d2}:{3:d2}", currentTime.Day, currentTime.Hour, currentTime.Minute, currentTime.Second);
			Hex hex = this._scenario.Area(this._hex_coor);
			if (hex.IsWater)
			{
				SeaHex sea = (SeaHex)hex;
				int depth = sea.Depth;
				// Depth and clutter are indexes into the scenario's name tables; an index past the
				// table is left out of the text rather than read.
				if (depth < this._scenario.Depth.Length)
				{
					this._builder.AppendFormat(", {0} Depth", this._scenario.Depth[depth].Name);
				}
				int clutter = sea.Clutter;
				if (clutter < this._scenario.Clutter.Length)
				{
					this._builder.AppendFormat(", {0} Clutter", this._scenario.Clutter[clutter].Name);
				}
			}
			// When both coordinates are under 100 they print as two-digit zero-padded pairs, so
			// (5, 12) prints at 0512. If either reaches 100, both use three digits, so (105, 7)
			// prints at 105007.
			string str = (this._hex_coor.X < 100 && this._hex_coor.Y < 100 ? " at {0:d2}{1:d2}" : " at {0:d3}{1:d3}");
			this._builder.AppendFormat(str, this._hex_coor.X, this._hex_coor.Y);

            canvas.DrawText(this._builder.ToString(), 4, 16, _font);
		}

		protected override void OnDraw(Canvas canvas)
		{
			base.OnDraw(canvas);

            // Maps bitmap height to view height; for example, an 80-pixel view with a 40-pixel
            // bitmap gives 2, and all later drawing coordinates are in bitmap units.
            float scale = (float)base.Height / _status_bar.Height;
            canvas.Scale(scale, scale);
            this.DrawStatus(canvas);
		}

		/// <summary>
		/// Returns the fixed height constant, not the measured bitmap or view height.
		/// </summary>
		public float InfoHeight()
		{
			return StatusBarHeight;
		}

		/// <summary>
		/// Invalid coordinates keep the previous hex, but a redraw is still requested;
		/// PostInvalidate may be called from any thread.
		/// </summary>
		public void Location(HexCoor hex_coor)
		{
			if (hex_coor.IsValid())
			{
				this._hex_coor.Set(hex_coor);
			}
			this.PostInvalidate();
		}
	}
}
