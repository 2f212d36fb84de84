/*
 * Draws a scrollable strip of tiles, one for each counter in the chart's Hot hex that passes
 * IsDrawnUnit. Tiles run left to right in portrait and top to bottom otherwise. Each tile is built
 * from a slice of a shared background sprite sheet, a craft picture or placeholder, a name banner
 * and text lines. Which lines appear depends on fog of war, sunk state and the long-press alt
 * mode. Taps are mapped back to counter indices with the same IsDrawnUnit filter, so tile
 * positions and hit tests stay aligned. They toggle entries in a selection array indexed by list
 * position, and every draw pass ends by pushing the first selected counter to the chart's
 * Selected.
 */
using System;
using System.Text;
using System.Collections.Generic;
using Android.Content;
using Android.App;
using Android.Runtime;
using Android.Util;
using Android.Graphics;
using VELRINIX;
using LorbeVel;

namespace VELRINIX
{
	public class Info : TScrollView
	{
		/// <summary>
		/// The chart is kept because its Hot hex is re-read on every draw, size and hit-test pass
		/// to fetch the current counter list.
		/// </summary>
		public Info (Scenario scenario, ForcesView chart, Context context) : base (context, 30)
		{
			_scenario = scenario;
			_chart = chart;
			Initialize ();
		}

		// --------------------------------------------------
		// Screen
		// --------------------------------------------------
		const string MsgInPort = "In Port";
		const string MsgFlagship = "Flagship";
		/// <summary>
		/// Sea counters with the sunk flag show this text, while air counters with the same flag
		/// show MsgCrashed.
		/// </summary>
		const string MsgSunk = "*** SUNK ***";
		const string MsgCrashed = "*** CRASHED ***";
		const string MsgDestroyed = "*** DESTROYED ***";

		/// <summary>
		/// Unscaled size of one tile, which is also the cell size of the water, hangar and clouds
		/// sprite sheets. In portrait, tile n starts at x = n * 260.
		/// </summary>
		const int XWidth = 260;
		const int XHeight = 120;
		const int XInfoWidth = 260;
		const int XInfoHeight = 120;
		/// <summary>
		/// Vertical offset of the name banner inside a tile. Name text sits 10 pixels lower, at y =
		/// 94.
		/// </summary>
		const int XNameOffset = 84;
		const int XPictureWidth = 260;
		const int XPictureHeight = 100;
		/// <summary>
		/// Picture sheets hold 5 cells per row, so index 7 maps to column 2, row 1.
		/// </summary>
		const int XPictureCol = 5;
		const int XLeftOff = 6;
		const int XTopOff = 4;
		const int XRightOff = 8;
		/// <summary>
		/// 22 pixels, so bottom status lines land at y = 120 - 22 + 13 = 111 inside the tile.
		/// </summary>
		const int XBottomOff = 0x16;
		/// <summary>
		/// Size of _selected. Selection is indexed by a counter's position in the hex list, so
		/// positions must stay below 256.
		/// </summary>
		const int XMaxStack = 256;
		/// <summary>
		/// Line spacing for stacked text, so lines fall at 14, 27, 40 and so on from the tile top.
		/// </summary>
		const int XAltDelta = 13;

		Scenario _scenario;
		HexCoor _thex = new HexCoor (-1, -1);
		ForcesView _chart;
		/// <summary>
		/// Origin of the tile being drawn. DrawUnits advances it, and every Draw helper positions
		/// its output relative to it.
		/// </summary>
		int _xoff;
		int _yoff;
		Paint _name_font;
		Paint _status_font;
		Paint _alt_font;
		Paint _mission_font;
		/// <summary>
		/// True while a long press is held, which switches unfogged tiles to the alternative detail
		/// view.
		/// </summary>
		bool _alt_mode;
		/// <summary>
		/// When set, the next tap on an air counter first clears all air selections instead of
		/// adding to them.
		/// </summary>
		bool _issued_orders;
		/// <summary>
		/// Maps a craft id, or "/" followed by its notation, to a cell index in the seacraft or
		/// aircraft picture sheet.
		/// </summary>
		Dictionary<string,int> _pictures = new Dictionary<string, int> ();
		/// <summary>
		/// Shared text buffer. Each helper clears it before formatting its line.
		/// </summary>
		StringBuilder _builder = new StringBuilder ();
		/// <summary>
		/// Static, so every instance shares the decoded bitmaps and only the first one to run
		/// Initialize decodes them.
		/// </summary>
		static Bitmap _v_blankbox;
		static Bitmap _h_blankbox;
		static Bitmap _water;
		static Bitmap _water_high;
		static Bitmap _hangar;
		static Bitmap _clouds;
		static Bitmap _clouds_high;
		static Bitmap _unit_name;
		static Bitmap _seacraft;
		static Bitmap _aircraft;
		static Bitmap _unknown;
		Rect _v_window = new Rect ();
		Rect _h_window = new Rect ();
		Boolean _portrait = true;
		/// <summary>
		/// Reused by every draw helper. Each one sets both rectangles before calling DrawBitmap.
		/// </summary>
		Rect _draw_src = new Rect ();
		RectF _draw_dest = new RectF ();
		/// <summary>
		/// One flag per position in Counters(Hot), not per drawn tile. Hidden counters keep their
		/// slot.
		/// </summary>
		bool[] _selected = new bool[XMaxStack];
		/// <summary>
		/// Decodes resources at their stored pixel size, so the fixed cell arithmetic against the
		/// sprite sheets matches the bitmap pixels.
		/// </summary>
		protected BitmapFactory.Options _options = new BitmapFactory.Options () { InScaled = false };

		// --------------------------------------------------
		// Initialize
		// --------------------------------------------------

		void Initialize ()							
		{
			// Each shared bitmap is decoded only while its static field is still null.
			if (_v_blankbox == null)
			{
				_v_blankbox = BitmapFactory.DecodeResource (base.Resources, Resource.Drawable.blankbox_v, _options);
			}
			if (_h_blankbox == null)
			{
				_h_blankbox = BitmapFactory.DecodeResource (base.Resources, Resource.Drawable.blankbox_h, _options);
			}
			if (_water == null)
			{
				_water = BitmapFactory.DecodeResource (base.Resources, Resource.Drawable.water, _options);
			}
			if (_water_high == null)
			{
				_water_high = BitmapFactory.DecodeResource (base.Resources, Resource.Drawable.water_high, _options);
			}
			if (_hangar == null)
			{
				_hangar = BitmapFactory.DecodeResource (base.Resources, Resource.Drawable.hangar, _options);
			}
			if (_clouds == null)
			{
				_clouds = BitmapFactory.DecodeResource (base.Resources, Resource.Drawable.clouds, _options);
			}
			if (_clouds_high == null)
			{
				_clouds_high = BitmapFactory.DecodeResource (base.Resources, Resource.Drawable.clouds_high, _options);
			}
			if (_unit_name == null)
			{
				_unit_name = BitmapFactory.DecodeResource (base.Resources, Resource.Drawable.unit_name, _options);
			}
			if (_unknown == null)
			{
				_unknown = BitmapFactory.DecodeResource (base.Resources, Resource.Drawable.unknown, _options);
			}
			if (_seacraft == null)
			{
				_seacraft = BitmapFactory.DecodeResource (base.Resources, Resource.Drawable.seacraft, _options);
			}

			if (_aircraft == null)
			{
				_aircraft = BitmapFactory.DecodeResource (base.Resources, Resource.Drawable.aircraft, _options);
			}

			// All four paints start white. The status and alt paints have their alignment changed
			// per line, so every helper using them sets TextAlign first.
			_name_font = new Paint ();
			_name_font.Color = Color.Rgb (0xFF, 0xFF, 0xFF);
			_name_font.TextSize = 10f;
			_name_font.TextAlign = Paint.Align.Center;
			_status_font = new Paint ();
			_status_font.Color = Color.Rgb (0xFF, 0xFF, 0xFF);
			_status_font.TextSize = 12f;
			_status_font.TextAlign = Paint.Align.Left;
			_alt_font = new Paint ();
			_alt_font.Color = Color.Rgb (0xFF, 0xFF, 0xFF);
			_alt_font.TextSize = 11f;
			_alt_font.TextAlign = Paint.Align.Left;
			_mission_font = new Paint ();
			_mission_font.Color = Color.Rgb (0xFF, 0xFF, 0xFF);
			_mission_font.TextSize = 12f;
			_mission_font.TextAlign = Paint.Align.Center;

			// Before any counters are known, the content is sized to one blank box: horizontal in
			// portrait, vertical otherwise.
			if (_portrait)
			{
				SetWidth (_h_blankbox.Width);
				SetHeight (_h_blankbox.Height);
			}
			else
			{
				SetWidth (_v_blankbox.Width);
				SetHeight (_v_blankbox.Height);
			}

			// The scale set here is the factor InfoWidth and InfoHeight multiply the tile size by.
			SetScale (2f, false);
		}

		// --------------------------------------------------
		// Draw
		// --------------------------------------------------

		void DrawAll (Canvas canvas)
		{
			// The blank box is drawn first so the tiles overlay it.
			DrawBlankbox (canvas);
			DrawUnits (canvas);
		}

		void DrawBlankbox (Canvas canvas)
		{
			if (_portrait)
			{
				// Uses one rectangle as both source and destination, so the box is drawn unscaled
				// at the origin.
				_h_window.Set (0, 0, _h_blankbox.Width, _h_blankbox.Height);
				canvas.DrawBitmap (_h_blankbox, _h_window, _h_window, null);
			}
			else
			{
				_v_window.Set (0, 0, _v_blankbox.Width, _v_blankbox.Height);
				canvas.DrawBitmap (_v_blankbox, _v_window, _v_window, null);
			}
		}

		/// <summary>
		/// The loop passes the list index i, not the tile number, so DrawUnit can read _selected by
		/// list position. on_ship stays false until the first drawn sea unit. Every air counter
		/// drawn after it then gets the ship hangar background.
		/// </summary>
		void DrawUnits (Canvas canvas)
		{
			bool on_ship = false;
			_yoff = 0;
			_xoff = 0;

			for (int i = 0; i < _scenario.Counters(_chart.Hot).Count; i++)
			{
				Counter counter = _scenario.Counters(_chart.Hot) [i];
				BaseItem bi = counter.Base;

				// Offsets move only for drawn counters, which keeps tile positions in step with
				// UnitFromGraphicalX and UnitFromGraphicalY.
				if (IsDrawnUnit (counter))
				{
					DrawUnit (canvas, counter, i, on_ship);
					if (bi.IsSeaUnit ())
						on_ship = true;

					if (_portrait)
					{
						_xoff += XWidth;
					}
					else
					{
						_yoff += XHeight;
					}
				}
			}

			// Runs after every draw pass, so the chart always points at the first selected counter
			// or at null.
			SetSelected ();
		}

		void DrawUnit (Canvas canvas, Counter counter, int idx, bool on_ship)
		{
			BaseItem bi = counter.Base;
			Craft c = bi.Base;
			SideValue side = _scenario.SideOf (counter);

			// The background depends only on craft type. The content then takes the alt view only
			// when alt mode is on and the counter's side is not under fog.
			switch (c.Type)
			{
				case CraftValue.XSeacraft:
					DrawSeaBackground (canvas, counter, idx);
					break;
				case CraftValue.XAircraft:
					DrawAirBackground (canvas, counter, idx, on_ship);
					break;
			}

			if (_alt_mode && !_scenario.IsFOW (side))
			{
				DrawAltInfo (canvas, counter);
			}
			else
			{
				DrawInfo (canvas, counter);
			}
		}

		// --------------------------------------------------
		// Draw Alternative
		// --------------------------------------------------

		void DrawAltInfo (Canvas canvas, Counter counter)
		{
			DrawAltSpec (canvas, counter);
			DrawAltBase (canvas, counter);
			DrawAltLoads (canvas, counter);
		}

		/// <summary>
		/// Left column of the alt view. Lines fall at y = 14, 27, 40 and 53, plus 66 when air
		/// capacity is shown.
		/// </summary>
		void DrawAltSpec (Canvas canvas, Counter counter)
		{
			BaseItem bi = counter.Base;
			Craft c = bi.Base;
			_alt_font.TextAlign = Paint.Align.Left;
			int x = _xoff + XLeftOff;
			int y = _yoff + XTopOff + 10;

			_builder.Clear ();
			_builder.AppendFormat ("Capability {0}", c.Capability);
			Info.DrawShadow (canvas, _builder.ToString (), x, y, 1, _alt_font);

			y += XAltDelta;
			_builder.Clear ();
			_builder.AppendFormat ("Signature {0}", c.Signature);
			Info.DrawShadow (canvas, _builder.ToString (), x, y, 1, _alt_font);

			y += XAltDelta;
			_builder.Clear ();
			_builder.AppendFormat ("Proficiency {0}", bi.Proficiency);
			Info.DrawShadow (canvas, _builder.ToString (), x, y, 1, _alt_font);

			y += XAltDelta;
			if (bi.IsSeaUnit ())
			{
				// Assumes a sea unit's craft is a Seacraft.
				Seacraft s = c as Seacraft;
				_builder.Clear ();
				_builder.AppendFormat ("{0} Size", Seacraft.SizeDesc (s.Size));
				Info.DrawShadow (canvas, _builder.ToString (), x, y, 1, _alt_font);

				y += XAltDelta;
				// Ships with no air capacity skip the line.
				if (s.AirCapacity != 0)
				{
					_builder.Clear ();
					_builder.AppendFormat ("Air Capacity {0}", s.AirCapacity);
					Info.DrawShadow (canvas, _builder.ToString (), x, y, 1, _alt_font);
					y += XAltDelta;
				}
			}
		}

		/// <summary>
		/// Top right line of the alt view for air counters: the land base name if there is one,
		/// otherwise the carrying ship's notation and name, and nothing when neither is set.
		/// </summary>
		void DrawAltBase (Canvas canvas, Counter counter)
		{
			BaseItem bi = counter.Base;
			if (!bi.IsAirUnit ())
				return;

			AirCounter c = counter as AirCounter;
			int x = 0;
			int y = 0;
			x = _xoff + XWidth - XRightOff;
			y = _yoff + XTopOff + 10;
			_alt_font.TextAlign = Paint.Align.Right;

			if (c.AirBase != null)
			{
				DrawShadow (canvas, c.AirBase.Name, x, y, 1, _alt_font);
			}
			else if (c.SeaBase != null)
			{
				BaseItem b = c.SeaBase.Base;
				Craft s = b.Base;
				_builder.Clear ();
				_builder.AppendFormat ("{0} {1}", s.Notation, b.Name);
				DrawShadow (canvas, _builder.ToString (), x, y, 1, _alt_font);
			}
		}

		/// <summary>
		/// Sea units list their loads, air units flagged as flights list their active loadout, and
		/// other air units list the missions they can fly.
		/// </summary>
		void DrawAltLoads (Canvas canvas, Counter counter)
		{
			BaseItem bi = counter.Base;
			if (bi.IsSeaUnit ())
			{
				DrawAltLoads (canvas, counter as SeaCounter);
			}
			else if (bi.IsAirUnit () && counter.HasFlag (Counter.XIsFlight))
			{
				DrawAltLoads (canvas, counter as AirCounter);
			}
			else if (bi.IsAirUnit ())
			{
				DrawMissions (canvas, counter as AirCounter);
			}
		}

		/// <summary>
		/// counter.Count[d] is paired with c.Loads[d] by position, and the loop is bounded by
		/// Count, so Loads needs at least that many entries. Text starts at the top right line
		/// because DrawAltBase returns early for sea units.
		/// </summary>
		void DrawAltLoads (Canvas canvas, SeaCounter counter)
		{
			BaseItem bi = counter.Base;
			Seacraft c = bi.Base as Seacraft;
			List<Carried> loads = c.Loads;
			int x = _xoff + XWidth - XRightOff;
			int y = _yoff + XTopOff + 10;
			_alt_font.TextAlign = Paint.Align.Right;
			for (int d = 0; d < counter.Count.Length; d++)
			{
				_builder.Clear ();
				Load l = loads [d].Loaded;
				_builder.AppendFormat ("{0} x {1}", counter.Count [d], l.Desc ());
				DrawShadow (canvas, _builder.ToString (), x, y, 1, _alt_font);
				y += XAltDelta;
			}
		}

		/// <summary>
		/// Starts one line lower (y = 27) because the top right line holds the base name. A craft
		/// with no loadouts draws nothing. Otherwise counter.Active picks the loadout to list.
		/// </summary>
		void DrawAltLoads (Canvas canvas, AirCounter counter)
		{
			BaseItem bi = counter.Base;
			Aircraft a = bi.Base as Aircraft;
			int x = 0;
			int y = 0;

			if (a.LoadOuts.Count == 0)
				return;
			
			List<Carried> loads = a.LoadOuts [counter.Active];
			x = _xoff + XWidth - XRightOff;
			y = _yoff + XTopOff + XAltDelta + 10;
			_alt_font.TextAlign = Paint.Align.Right;
			for (int d = 0; d < loads.Count; d++)
			{
				_builder.Clear ();
				Load l = loads [d].Loaded;
				_builder.AppendFormat ("{0} x {1}", counter.Count [d], l.Desc ());
				DrawShadow (canvas, _builder.ToString (), x, y, 1, _alt_font);
				y += XAltDelta;
			}

		}

		/// <summary>
		/// Lists each air tasking whose capability matches the craft notation and whose load the
		/// craft has, one right-aligned line each, starting at y = 27.
		/// </summary>
		void DrawMissions (Canvas canvas, AirCounter counter)
		{
			BaseItem bi = counter.Base;
			Aircraft a = bi.Base as Aircraft;
			int x = 0;
			int y = 0;

			x = _xoff + XWidth - XRightOff;
			y = _yoff + XTopOff + XAltDelta + 10;
			_alt_font.TextAlign = Paint.Align.Right;

			for (int i = 0; i < _scenario.Logic.AirTaskings.Count; i++)
			{
				AirTasking t = _scenario.Logic.AirTaskings [i];
				uint load = t.Load;
				// For anti-radiation taskings, the LandAttack bit is added to the mask before
				// HasLoad tests it.
				if (load == Load.AntiRadiation)
					load |= Load.LandAttack;
				if (t.HasCapability (a.Notation) && a.HasLoad (load))
				{
					DrawShadow (canvas, t.Desc, x, y, 1, _alt_font);
					y += XAltDelta;
				}
			}
		}

		// --------------------------------------------------
		// Draw Info
		// --------------------------------------------------

		void DrawInfo (Canvas canvas, Counter counter)
		{
			BaseItem bi = counter.Base;
			Craft c = bi.Base;
			SideValue side = _scenario.SideOf (counter);

			// The real picture appears only when the group is shown. Otherwise a placeholder is
			// drawn.
			if (_scenario.ShowGroup (counter))
			{
				DrawPicture (canvas, counter);
			}
			else
			{
				DrawUnknown (canvas, counter);
			}

			DrawUnitName (canvas);

			// The real notation and name appear only when the counter's side is not under fog.
			// Otherwise a generic type word is shown.
			if (!_scenario.IsFOW (side))
			{
				DrawName (canvas, counter);
			}
			else
			{
				DrawType (canvas, counter);
			}

			switch (c.Type)
			{
				case CraftValue.XSeacraft:
					DrawUnit (canvas, counter as SeaCounter);
					break;
				case CraftValue.XAircraft:
					DrawUnit (canvas, counter as AirCounter);
					break;
			}
		}

		/// <summary>
		/// The mission line is always drawn. Fogged or sunk ships stop there, with no damage, fuel,
		/// friction or speed.
		/// </summary>
		void DrawUnit (Canvas canvas, SeaCounter counter)
		{
			SideValue side = _scenario.SideOf (counter);
			DrawMission (canvas, counter);

			if (_scenario.IsFOW (side))
				return;

			if (counter.HasFlag (Counter.XIsSunk))
				return;

			DrawDamage (canvas, counter);
			DrawFuel (canvas, counter);
			DrawFriction (canvas, counter);
			DrawSpeed (canvas, counter);
		}

		void DrawUnit (Canvas canvas, AirCounter counter)
		{
			BaseItem bi = counter.Base;
			// The side is looked up from the order of battle by force, not through
			// SideOf(counter).
			SideValue friend_value = _scenario.OrderOfBattle.Setting.SideOf [bi.Force];


			DrawMission (canvas, counter);
			if (counter.HasFlag (Counter.XIsSunk))   // Sunk
				return;

			// Friction and range need the side to be unfogged, while number and altitude need only
			// ShowGroup. A fogged but shown group gets the latter two.
			if (!_scenario.IsFOW (friend_value))
			{
				DrawFriction (canvas, counter);
				DrawRange (canvas, counter);
			}

			if (_scenario.ShowGroup (counter))
			{
				DrawNumber (canvas, counter);
				DrawAltitude (canvas, counter);
			}
		}

		void DrawMission (Canvas canvas, SeaCounter counter)
		{
			SideValue friend_value = _scenario.SideOf (counter);
			// The enemy side is whichever of the two sides this counter is not on.
			SideValue enemy_value = (friend_value == SideValue.XSideB) ? SideValue.XSideA : SideValue.XSideB;
			float x = _xoff + 130;
			float y = _yoff + 40 + 6;

			if (counter.HasFlag (Counter.XIsSunk))
			{
				DrawShadow (canvas, MsgSunk, x, y, 1, _mission_font);
			}
			else if (counter.HasFlag (Counter.XFlagship))
			{
				_builder.Clear ();

				// The detection level is clamped to the last table entry. For example, 5 with 3
				// entries uses index 2.
				int d = counter.Detection;
				if (d >= _scenario.Logic.Detections.Count)
				{
					d = _scenario.Logic.Detections.Count - 1;
				}

				// Friend
				if (_scenario.IsFOW (friend_value))
				{
					string msg = _scenario.Logic.Detections [d].Name;
					DrawShadow (canvas, msg, x, y, 1, _mission_font);
				}
				else if (!_scenario.IsFOW (enemy_value))
				{
					string code = _scenario.Logic.Detections [d].Code;
					_builder.AppendFormat ("{0} ({1})", MsgFlagship, code);
					DrawShadow (canvas, _builder.ToString (), x, y, 1, _mission_font);
				}
				else
				{
					// Enemy
					if (_scenario.HasGroups (_chart.Hot))
					{
						DrawShadow (canvas, MsgFlagship, x, y, 1, _mission_font);
					}
				}
			}
		}

		void DrawMission (Canvas canvas, AirCounter counter)
		{
			float x = _xoff + 130;
			float y = _yoff + 40 + 6;

			if (counter.HasFlag (Counter.XIsSunk))
			{
				DrawShadow (canvas, MsgCrashed, x, y, 1, _mission_font);
			}
		}

		// --------------------------------------------------
		// Background
		// --------------------------------------------------

		void DrawBackground (Canvas canvas, Counter counter, int idx, bool on_ship)
		{
			BaseItem bi = counter.Base;
			Craft c = bi.Base;

			switch (c.Type)
			{
				case CraftValue.XSeacraft:
					DrawSeaBackground (canvas, counter, idx);
					break;
				case CraftValue.XAircraft:
					DrawAirBackground (canvas, counter, idx, on_ship);
					break;
			}
		}

		void DrawSeaBackground (Canvas canvas, Counter counter, int idx)
		{
			BaseItem bi = counter.Base;
			Craft c = bi.Base;
			int row = 0;

			// Row 3 of the water sheet is used for undersea craft that are not surfaced, so source
			// y runs 360 to 480. All other ships use row 0.
			if (c.IsUndersea () && !counter.HasFlag (Counter.XOnSurface))
			{
				row = 3;
			}

			_draw_dest.Set (_xoff, _yoff, _xoff + XWidth, _yoff + XHeight);
			_draw_src.Set (0, row * XHeight, XWidth, (row + 1) * XHeight);

			if (_selected [idx])
			{
				canvas.DrawBitmap (_water_high, _draw_src, _draw_dest, null);
			}
			else
			{
				canvas.DrawBitmap (_water, _draw_src, _draw_dest, null);
			}
		}

		void DrawAirBackground (Canvas canvas, Counter counter, int idx, bool on_ship)
		{
			if (counter.HasFlag (Counter.XOnSurface))
			{
				DrawHangarBackground (canvas, counter, idx, on_ship);
			}
			else
			{
				DrawAirborneBackground (canvas, counter, idx);
			}
		}

		void DrawHangarBackground (Canvas canvas, Counter counter, int idx, bool on_ship)
		{
			// Row 0 is the ship hangar and row 4 the land hangar. Column 1 is the selected look,
			// so a selected land-based unit uses source (260, 480, 520, 600).
			int row = on_ship ? 0 : 4;
			int col = _selected [idx] ? 1 : 0;

			_draw_dest.Set (_xoff, _yoff, _xoff + XWidth, _yoff + XHeight);
			_draw_src.Set (col * XWidth, row * XHeight, (col + 1) * XWidth, (row + 1) * XHeight);
			canvas.DrawBitmap (_hangar, _draw_src, _draw_dest, null);
		}

		void DrawAirborneBackground (Canvas canvas, Counter counter, int idx)
		{
			// Airborne units always use cell (1, 1). Selection swaps the whole sheet instead of
			// the cell.
			int row = 1;
			int col = 1;

			_draw_dest.Set (_xoff, _yoff, _xoff + XWidth, _yoff + XHeight);
			_draw_src.Set (col * XWidth, row * XHeight, (col + 1) * XWidth, (row + 1) * XHeight);

			if (_selected [idx])
			{
				canvas.DrawBitmap (_clouds_high, _draw_src, _draw_dest, null);
			}
			else
			{
				canvas.DrawBitmap (_clouds, _draw_src, _draw_dest, null);
			}
		}

		// --------------------------------------------------
		// Unit Name
		// --------------------------------------------------

		void DrawUnitName (Canvas canvas)
		{
			// Centres the banner with integer halves: x = _xoff + 130 - width / 2, at y offset 84.
			float x = _xoff + XWidth / 2 - _unit_name.Width / 2;
			float y = _yoff + XNameOffset;
			_draw_dest.Set (x, y, x + _unit_name.Width, y + _unit_name.Height);
			_draw_src.Set (0, 0, _unit_name.Width, _unit_name.Height);
			canvas.DrawBitmap (_unit_name, _draw_src, _draw_dest, null);
		}

		// --------------------------------------------------
		// Picture
		// --------------------------------------------------

		void DrawUnknown (Canvas canvas, Counter counter)
		{
			BaseItem bi = counter.Base;
			// The picture area starts 4 pixels above the tile top and is 100 pixels tall.
			_draw_dest.Set (_xoff, _yoff - 4, _xoff + XPictureWidth, _yoff - 4 + XPictureHeight);

			int row = 6;
			// Row 6 is used when the side is hidden. Otherwise the force number picks the row, so
			// force values double as rows of the unknown sheet.
			if (_scenario.ShowSide (counter))
				row = bi.Force;
			
			_draw_src.Set (0, row * XPictureHeight, XPictureWidth, (row + 1) * XPictureHeight);
			canvas.DrawBitmap (_unknown, _draw_src, _draw_dest, null);
			return;
		}

		void DrawPicture (Canvas canvas, Counter counter)
		{
			BaseItem bi = counter.Base;
			Craft c = bi.Base;
			int p = Picture (counter);

			// With no table entry (-1), nothing is drawn and the tile keeps its bare background.
			if (p != -1)
			{
				int col = p % XPictureCol;
				int row = p / XPictureCol;
				_draw_dest.Set (_xoff, _yoff - 4, _xoff + XPictureWidth, _yoff - 4 + XPictureHeight);
				_draw_src.Set (col * XPictureWidth, row * XPictureHeight, (col + 1) * XPictureWidth, (row + 1) * XPictureHeight);

				Bitmap bitmap = null;
				switch (c.Type)
				{
					case CraftValue.XSeacraft:
						bitmap = _seacraft;
						break;
					case CraftValue.XAircraft:
						bitmap = _aircraft;
						break;
				}

				if (bitmap != null)
				{
					canvas.DrawBitmap (bitmap, _draw_src, _draw_dest, null);
				}
			}
		}

		// --------------------------------------------------
		// Draw Name
		// --------------------------------------------------

		void DrawName (Canvas canvas, Counter counter)
		{
			BaseItem bi = counter.Base;
			Craft c = bi.Base;
			float x = _xoff + XWidth / 2;
			float y = _yoff + XNameOffset + 10;

			// Sunk units show only the craft notation, without the unit name.
			if (counter.HasFlag (Counter.XIsSunk))
			{
				DrawShadow (canvas, c.Notation, x, y, 1, _name_font);
				return;
			}

			_builder.Clear ();
			_builder.AppendFormat ("{0} {1}", c.Notation, bi.Name);
			DrawShadow (canvas, _builder.ToString (), x, y, 1, _name_font);
		}

		void DrawType (Canvas canvas, Counter counter)
		{
			BaseItem bi = counter.Base;
			Craft c = bi.Base;
			float x = _xoff + XWidth / 2;
			float y = _yoff + XNameOffset + 10;

			// Shown or sunk counters get their notation. Otherwise the word is "Air" for air
			// units, "Sub" for anything not on the surface, and "Sea" by default.
			string name = "Sea";
			if (_scenario.ShowGroup (counter) || counter.HasFlag (Counter.XIsSunk))
			{
				name = c.Notation;
			}
			else if (bi.IsAirUnit ())
			{
				name = "Air";
			}
			else if (!counter.HasFlag (Counter.XOnSurface))
			{
				name = "Sub";
			}

			DrawShadow (canvas, name, x, y, 1, _name_font);
		}

		// --------------------------------------------------
		// Status
		// --------------------------------------------------

		void DrawDamage (Canvas canvas, SeaCounter counter)
		{
			BaseItem bi = counter.Base;
			Seacraft c = bi.Base as Seacraft;
			_builder.Clear ();
			// Top left line of the tile, for example "Damage 2/5".
			_builder.AppendFormat ("Damage {0}/{1}", counter.Damage, c.StayingPower);

			float x = _xoff + XLeftOff;
			float y = _yoff + XTopOff + 10;
			_status_font.TextAlign = Paint.Align.Left;
			DrawShadow (canvas, _builder.ToString (), x, y, 1, _status_font);
		}

		void DrawFuel (Canvas canvas, SeaCounter counter)
		{
			BaseItem bi = counter.Base;
			Seacraft c = bi.Base as Seacraft;
			_builder.Clear ();
			// A maximum of zero means unlimited fuel. Usage is then never compared and the text
			// stays white.
			if (c.MaxFuel == 0)
			{
				_builder.AppendFormat ("Fuel Unlimited");
			}
			else
			{
				_builder.AppendFormat ("Fuel Used {0}/{1}", counter.FuelUsed, c.MaxFuel);
			}

			float x = _xoff + XWidth - XRightOff;
			float y = _yoff + XTopOff + 10;
			_status_font.TextAlign = Paint.Align.Right;

			// Turns red once usage reaches the maximum, for example 12 of 12. The colour is reset
			// afterwards so later lines drawn with this paint stay white.
			if (counter.FuelUsed >= c.MaxFuel && c.MaxFuel != 0)
				_status_font.Color = Color.Red;
			else
				_status_font.Color = Color.White;
				
			DrawShadow (canvas, _builder.ToString (), x, y, 1, _status_font);
			_status_font.Color = Color.White;
		}

		void DrawSpeed (Canvas canvas, SeaCounter counter)
		{
			float x = _xoff + XWidth - XRightOff;
			// Bottom right line at y = 111, sharing the bottom row with friction on the left.
			float y = _yoff + XHeight - XBottomOff + XAltDelta;

			_builder.Clear ();
			_builder.AppendFormat ("Max Speed {0} kts", _scenario.MaxSpeed (counter));
			_status_font.TextAlign = Paint.Align.Right;
			DrawShadow (canvas, _builder.ToString (), x, y, 1, _status_font);
		}

		void DrawFriction (Canvas canvas, Counter counter)
		{
			_builder.Clear ();
			_builder.AppendFormat ("Friction {0}", counter.Friction);

			float x = _xoff + XLeftOff;
			float y = _yoff + XHeight - XBottomOff + XAltDelta;
			_status_font.TextAlign = Paint.Align.Left;
			DrawShadow (canvas, _builder.ToString (), x, y, 1, _status_font);
		}

		void DrawRange (Canvas canvas, AirCounter counter)
		{
			BaseItem bi = counter.Base;
			Aircraft c = bi.Base as Aircraft;
			float x = _xoff + XWidth - XRightOff;
			float y = _yoff + XHeight - XBottomOff + XAltDelta;

			_builder.Clear ();
			// Remaining range is capacity minus used, truncated by the int cast. For example, 600
			// and 150 give "Range 450 nm".
			int range = (int)(c.Range - counter.RangeUsed);
			_builder.AppendFormat ("Range {0} nm", range);
			_status_font.TextAlign = Paint.Align.Right;
			DrawShadow (canvas, _builder.ToString (), x, y, 1, _status_font);
		}

		void DrawNumber (Canvas canvas, AirCounter counter)
		{
			_builder.Clear ();

			// A non-zero Assigned value is appended in brackets, as in "Number 12 (4)".
			int assigned = AirCounter.Assigned (counter, 0);
			if (assigned != 0)
			{
				_builder.AppendFormat ("Number {0} ({1})", counter.Number, assigned);
			}
			else
			{
				_builder.AppendFormat ("Number {0}", counter.Number);
			}

			float x = _xoff + XLeftOff;
			float y = _yoff + XTopOff + 10;
			_status_font.TextAlign = Paint.Align.Left;
			DrawShadow (canvas, _builder.ToString (), x, y, 1, _status_font);
		}

		void DrawAltitude (Canvas canvas, AirCounter counter)
		{
			_builder.Clear ();
			_builder.AppendFormat ("Altitude {0}", counter.AltitudeName ());
			float x = _xoff + XWidth - XRightOff;
			float y = _yoff + XTopOff + 10;
			_status_font.TextAlign = Paint.Align.Right;
			DrawShadow (canvas, _builder.ToString (), x, y, 1, _status_font);
		}

		// --------------------------------------------------
		// Utility
		// --------------------------------------------------

		int Picture (Counter counter)
		{
			BaseItem bi = counter.Base;
			Craft c = bi.Base;
			string id = c.Id;

			try
			{
				return _pictures [id];	// Full ID
			}
			catch
			{
			}

			try
			{
				return _pictures ["/" + c.Notation];	// Ignore Server
			}
			catch
			{
			}

			return -1;
		}

		void SetSize ()
		{
			// The scrolling axis grows with the tile count, and the other axis keeps the blank box
			// size.
			if (_portrait)
			{
				SetWidth (TotalWidth (_chart.Hot));
				SetHeight (_h_blankbox.Height);
			}
			else
			{
				SetWidth (_v_blankbox.Width);
				SetHeight (TotalHeight (_chart.Hot));
			}
			_xoff = _yoff = 0;
		}

		/// <summary>
		/// Uses the same IsDrawnUnit filter as DrawUnits so the content size matches the tiles
		/// drawn.
		/// </summary>
		int VisibleUnits ()
		{
			int units = 0;

			for (int i = 0; i < _scenario.Counters(_chart.Hot).Count; i++)
			{
				Counter counter = _scenario.Counters(_chart.Hot) [i];
				BaseItem bi = counter.Base;

				if (IsDrawnUnit (counter))
				{
					units++;
				}
			}
			return units;
		}

		int TotalWidth (HexCoor hex)
		{
			// At least the blank box width. For example, 3 drawn units give 780 pixels, or the box
			// width if that is larger.
			int width = VisibleUnits () * XWidth;
			if (width >= _h_blankbox.Width)
			{
				return width;
			}
			return _h_blankbox.Width;
		}

		int TotalHeight (HexCoor hex)
		{
			int height = VisibleUnits () * XHeight;

			if (height >= _v_blankbox.Height)
			{
				return height;
			}
			return _v_blankbox.Height;
		}

		// --------------------------------------------------
		// Scroll View
		// --------------------------------------------------

		protected override void OnDraw (Canvas canvas)
		{
			base.OnDraw (canvas);
			Redraw (canvas);
		}

		protected void Redraw (Canvas canvas)
		{
			DrawAll (canvas);
		}

		// --------------------------------------------------
		// Selected
		// --------------------------------------------------

		bool SelectAllShips ()
		{
			// Adds every unfogged, unsunk non-air counter without clearing earlier selections.
			// Returns whether any was found.
			bool selected = false;
			for (int i = 0; i < _scenario.Counters(_chart.Hot).Count; i++)
			{
				Counter counter = _scenario.Counters(_chart.Hot) [i];
				BaseItem bi = counter.Base;
				SideValue side = _scenario.SideOf (counter);

				if (!bi.IsAirUnit () && !_scenario.IsFOW (side) && !counter.HasFlag (Counter.XIsSunk))
				{
					_selected [i] = true;
					selected = true;
				}
			}

			return selected;
		}

		/// <summary>
		/// Selects only the first unfogged, unsunk air counter in list order.
		/// </summary>
		void SelectFriendlyAir ()
		{
			for (int i = 0; i < _scenario.Counters(_chart.Hot).Count; i++)
			{
				Counter counter = _scenario.Counters(_chart.Hot) [i];
				BaseItem bi = counter.Base;
				SideValue side = _scenario.SideOf (counter);

				if (bi.IsAirUnit () && !_scenario.IsFOW (side) && !counter.HasFlag (Counter.XIsSunk))
				{
					_selected [i] = true;
					break;
				}
			}
		}


		/// <summary>
		/// Adds up the widths of drawn tiles and returns the list index of the first tile whose
		/// right edge passes the coordinate. With the first two counters drawn, x = 300 gives index
		/// 1 (260 &lt; 300 &lt; 520). Past the last tile it returns -1.
		/// </summary>
		int UnitFromGraphicalX (float xcoor)
		{
			int x = 0;

			for (int i = 0; i < _scenario.Counters(_chart.Hot).Count; i++)
			{
				Counter counter = _scenario.Counters(_chart.Hot) [i];
				if (IsDrawnUnit (counter))
				{
					x += XWidth;
					if (x > xcoor)
					{
						return i;
					}
				}
			}

			return -1;
		}

		int UnitFromGraphicalY (float ycoor)
		{
			int y = 0;

			for (int i = 0; i < _scenario.Counters(_chart.Hot).Count; i++)
			{
				Counter counter = _scenario.Counters(_chart.Hot) [i];
				if (IsDrawnUnit (counter))
				{
					y += XHeight;
					if (y > ycoor)
					{
						return i;
					}
				}
			}

			return -1;
		}

		bool IsDrawnUnit (Counter counter)
		{
			BaseItem bi = counter.Base;

			// A shown group is always drawn. Otherwise air units follow ShowUnit, while sea units
			// also need the flagship flag. Any other kind is never drawn.
			if (_scenario.ShowGroup (counter))
			{
				return true;
			}

			if (bi.IsAirUnit ())
			{
				return _scenario.ShowUnit (counter);
			}
			else if (bi.IsSeaUnit ())
			{
				return counter.HasFlag (Counter.XFlagship) && _scenario.ShowUnit (counter);
			}

			return false;
		}

		void SelectGroup (int idx)
		{
			Counter counter = _scenario.Counters(_chart.Hot) [idx];
			BaseItem bi = counter.Base;

			// Taps on sunk counters change nothing, and _issued_orders stays as it was.
			if (counter.HasFlag (Counter.XIsSunk))
			{
				return;
			}

			// Air and sea selections exclude each other. Air taps add to the air selection unless
			// orders were issued since the last tap, in which case earlier air picks are cleared
			// first.
			if (bi.IsAirUnit ())
			{
				UnselectAllSea ();
				if (_issued_orders)
				{
					UnselectAllAir ();
				}
				_selected [idx] = !_selected [idx];
			}
			else if (bi.IsSeaUnit ())
			{
				UnselectAllAir ();
				_selected [idx] = !_selected [idx];
			
				// Toggling a flagship copies its new state to the sea counters after it, up to the
				// next sea flagship. Air counters in between keep their state.
				if (counter.HasFlag (Counter.XFlagship))
				{
					bool value = _selected [idx];
					while ((++idx) < _scenario.Counters(_chart.Hot).Count)
					{
						// Next flagship?
						Counter c_next = _scenario.Counters(_chart.Hot) [idx];
						BaseItem b_next = c_next.Base;
						if (b_next.IsSeaUnit () && c_next.HasFlag (Counter.XFlagship))
							break;

						if (b_next.IsSeaUnit ())
						{
							_selected [idx] = value;
						}
					}
				}
			}
			// Cleared after each accepted tap, so only the first air tap after orders starts a
			// fresh air selection.
			_issued_orders = false;
		}

		void UnselectAll ()
		{
			for (int i = 0; i < _selected.Length; i++)
			{
				_selected [i] = false;
			}
		}

		void UnselectAllSea ()
		{
			for (int i = 0; i < _scenario.Counters(_chart.Hot).Count; i++)
			{
				Counter counter = _scenario.Counters(_chart.Hot) [i];
				BaseItem bi = counter.Base;

				if (bi.IsSeaUnit ())
				{
					_selected [i] = false;
				}
			}
		}

		void UnselectAllAir ()
		{
			for (int i = 0; i < _scenario.Counters(_chart.Hot).Count; i++)
			{
				Counter counter = _scenario.Counters(_chart.Hot) [i];
				BaseItem bi = counter.Base;

				if (bi.IsAirUnit ())
				{
					_selected [i] = false;
				}
			}
		}

		void SetSelected ()
		{
			// Null when nothing is selected. Otherwise the first selected counter in list order.
			_chart.Selected = null;

			for (int i = 0; i < _scenario.Counters(_chart.Hot).Count; i++)
			{
				if (_selected [i])
				{
					_chart.Selected = _scenario.Counters(_chart.Hot) [i];
					break;
				}
			}
		}

		public float InfoWidth ()
		{
			// Tile width at the current scale, for example 520 at scale 2.
			return Scale * XWidth;
		}

		public float InfoHeight ()
		{
			return Scale * XHeight;
		}

		// --------------------------------------------------
		// Orders
		// --------------------------------------------------

		public virtual void Startup ()
		{
			// Selection is cleared before resizing, so the first draw shows nothing selected.
			UnselectAll ();
			SetSize ();
		}

		public void Output ()
		{
			SetSize ();
		}

		public void SetPicture (string name, int index)
		{
			// Dictionary.Add throws on a duplicate name, so each id or "/notation" key may be
			// registered only once.
			_pictures.Add (name, index);
		}

		public Boolean Portrait
		{
			get {
				return _portrait;
			}
		}

		public void SetPortrait (bool portrait)
		{
			_portrait = portrait;
			// Resizes at once, because the scrolling axis depends on orientation.
			SetSize ();
		}

		public static void DrawShadow (Canvas canvas, string text, float xcoor, float ycoor, int delta, Paint paint)
		{
			// Draws black copies one step right, down-right and down, then the text itself on top
			// in the caller's colour. The paint's colour is restored before the last draw.
			Color original = paint.Color;
			paint.Color = Color.Black;
			canvas.DrawText (text, xcoor + delta, ycoor, paint);
			canvas.DrawText (text, xcoor + delta, ycoor + delta, paint);
			canvas.DrawText (text, xcoor, ycoor + delta, paint);
			paint.Color = original;
			canvas.DrawText (text, xcoor, ycoor, paint);
		}

		protected override void OnSingleUp (float pixel_x, float pixel_y)
		{
			base.OnSingleUp (pixel_x, pixel_y);
			// Portrait strips are hit-tested along x, other layouts along y. A miss (-1) is
			// ignored.
			int unit = (_portrait) ? UnitFromGraphicalX (pixel_x) : UnitFromGraphicalY (pixel_y);
			if (unit != -1)
				SelectGroup (unit);
		}

		protected override void OnLongDown (float pixel_x, float pixel_y)
		{
			base.OnLongDown (pixel_x, pixel_y);
			Activity a = _context as Activity;
			// Alt mode is switched on through the activity's UI thread, and OnLongSingleUp
			// switches it back off.
			a.RunOnUiThread (delegate () 
			{
				_alt_mode = true;
			});
		}

		protected override void OnLongSingleUp (float pixel_x, float pixel_y)
		{
			base.OnLongSingleUp (pixel_x, pixel_y);
			Activity a = _context as Activity;
			a.RunOnUiThread (delegate () 
			{
				_alt_mode = false;
			});
		}

		public Boolean[] Selected
		{
			// Returns the live array, so callers see and can change selection state directly.
			get {
				return _selected;
			}
		}

		public void SelectAll ()
		{
			// Ships are preferred. Air is tried only when no ship qualified.
			bool found = SelectAllShips ();
			if (!found)
			{
				SelectFriendlyAir ();
			}
		}

		public bool IssuedOrders
		{
			// Setting this true makes the next air tap start a fresh air selection.
			set{ _issued_orders = value; }
			get { return _issued_orders; }
		}

		public void NewHot ()
		{
			// Clears every slot, not just those of the current hex, because a new Hot hex reuses
			// the same list positions.
			for (int i = 0; i < XMaxStack; i++)
			{
				_selected [i] = false;
			}
		}

		// --------------------------------------------------
		// Scaling Event
		// --------------------------------------------------

		public event InfoAction OnScaling;

		/// <summary>
		/// After the base scaling, notifies any OnScaling subscribers, which can read the new size
		/// through InfoWidth and InfoHeight.
		/// </summary>
		protected override void Scaling (float factor)
		{
			base.Scaling (factor);
			if (OnScaling != null)
			{
				OnScaling ();
			}
		}

		public delegate void InfoAction ();
	}
}
