/*
 * Draws the unit and order layer on top of the ChartView chart. It paints map markers, minefields,
 * unit counters, missile shots, radar coverage, order paths with their time windows, air
 * operations and objectives, plus an on-screen list of hit reports and a pie-shaped macro menu.
 * Redraw fixes the painting order, and DrawCounters runs early because it rewrites every counter's
 * XLoc/YLoc, which shots, radar facing, intercept lines and station keeping then read. Several
 * scratch objects (_thex, _draw_src, _draw_dest, _builder, _rect_dest, _splay_path) are shared by
 * the draw methods, so each method must finish with one before calling another that rewrites it.
 * Callers feed state in through Startup, Update, ShowHits/ClearHits, Selected and MakeSplay, and
 * receive a chosen macro back through OnInvoke.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Android.Content;
using Android.Graphics;

namespace VELRINIX
{
    /// <summary>
    /// Per-view state (hits, splay, selection, animation flag) lives in instance fields, while the
    /// sprite sheets at the bottom are static, so every ForcesView shares one decoded copy of each
    /// bitmap.
    /// </summary>
    public class ForcesView : ChartView
    {
        //
        // XXX: these are hard coded into our bitmap files.
        //
        const int XCounterWidth = 64,
                  XCounterHeight = 64,
                  XMarkerSize = 64,
                  XMineSize = 128,
                  XSunkShip = 0,
                  XSunkSub = 1,
                  XCrashedPlane = 2,
                  XBurningLand = 3,
                  XNukedLand = 4,
                  XOwner = 5,
                  XHitStart = 30,
                  XHitDelta = 40;

        /// <summary>
        /// Splay geometry is in screen pixels. The menu ring runs from XSplayMargin (150) out to
        /// XSplayMargin + XSplayHeight (450) from its centre. Each wedge spans XSplayWidth, which
        /// is 22.5 degrees converted to radians so it can be added directly to the angles fed to
        /// Math.Cos and Math.Sin.
        /// </summary>
        const float XSplayHeight = 300.0f,
                    XSplayMargin = 150.0f,
                    XSplayWidth = 22.5f * (float)(Math.PI / 180.0);

        //
        // Load, counter and site flags
        //
        const uint XAntiShip = 2,
                   XAntiSub = 4,
                   XLandAttack = 8,
                   XAntiRadiation = 16,
                   XFlagship = 1,
                   XBased = 2,
                   XInOperation = 16,
                   XSunkFlag = 64,
                   XNoRadar = 1;

        //
        // Air operation codes
        //
        const int XOperStrike = 0,
                  XOperDCA = 1,
                  XOperAEW = 6,
                  XOperSEAD = 7;

        /// <summary>
        /// Shown in place of the missile count on sites carrying the XNoRadar site flag. The flag
        /// constants above form separate sets: a value such as 2 means XAntiShip when tested on a
        /// Load but XBased when tested on a Counter.
        /// </summary>
        const string
            MsgNoRadar = "No Radar";

        //
        // Hit action
        // 
        public static bool XContinuous = false;
        /// <summary>
        /// Raised only from SplayHit on touch release, with the counter the splay was built for and
        /// the macro under the finger; nothing is raised when no handler is attached.
        /// </summary>
        public event Action<Counter,Macro> OnInvoke;

        //
        // XXX: We recycle the matrix for speed, but this means we
        //      can't recurse! Bizarre rendering issues follow.
        //
        HexCoor                     _thex = new HexCoor(-1,-1);
        /// <summary>
        /// Source rectangle in sprite-sheet pixels, rewritten before every DrawBitmap. Each sheet
        /// is read as one column of equal tiles, so row `form` spans form*size to (form+1)*size;
        /// with 64-pixel counters, row 6 covers y 384 to 448.
        /// </summary>
        Rect                        _draw_src = new Rect();
        /// <summary>
        /// Destination rectangle reused by bitmap and arc drawing. DrawOwner draws into whatever
        /// DrawCounter last left here, so it has to be called straight after the counter bitmap is
        /// placed.
        /// </summary>
        RectF                       _draw_dest = new RectF();
        /// <summary>
        /// Shared text buffer. Every user calls Clear first and converts the result to a string
        /// before any other drawing method can touch it.
        /// </summary>
        StringBuilder               _builder = new StringBuilder();

        //
        // Hit info
        //
        List<string>                _hit_strings = new List<string>();
        /// <summary>
        /// Kept index-parallel with _hit_strings: on-screen row i shows the formatted text of
        /// _hits[i], and HitIndex and DrawHitDetail use that same row number to index this list.
        /// </summary>
        List<Hit>                   _hits = new List<Hit>();
        /// <summary>
        /// Row of the touched hit, or -1 for none. It is recomputed on every touch down and up, and
        /// read by DrawHits to box the row and by DrawHitDetail to place the detail text.
        /// </summary>
        int                         _hit_idx = -1;

        //
        // Splay list
        //
        List<string>                _splay_code = new List<string>();
        /// <summary>
        /// Wedge lists are index-parallel: wedge i groups the macros in _splay_list[i] whose first
        /// order carries code _splay_code[i], and is labelled _splay_name[i]. Wedges appear in the
        /// order their code first occurs in the macro list.
        /// </summary>
        List<string>                _splay_name = new List<string>();
        List<List<Macro>>           _splay_list = new List<List<Macro>>();
        /// <summary>
        /// Scratch bounding square for the splay arcs, set again before each ArcTo or DrawArc.
        /// </summary>
        RectF                       _rect_dest = new RectF();
        /// <summary>
        /// Rebuilt by DrawSplayBox for every wedge; it is Reset first, so no segments carry over
        /// between wedges.
        /// </summary>
        Path                        _splay_path = new Path();
        /// <summary>
        /// Objective ring paints indexed by the objective's side cast to int: entry 0 is blue and
        /// entry 1 is red.
        /// </summary>
        Paint[]                     _objective_paint = new Paint[2];

        //
        // State
        //
        Scenario                    _scenario;
        /// <summary>
        /// Counter picked by the user. DrawRanges rings its remaining range only when it is a based
        /// air unit, and Startup resets it to null.
        /// </summary>
        Counter                     _selected;
        /// <summary>
        /// Animation flag. Together with the static XContinuous, it switches counters from per-hex
        /// stacks to positions interpolated along their orders.
        /// </summary>
        bool                        _is_running;
        /// <summary>
        /// Aircraft totals index-parallel with _scenario.Markers, filled by CountAirBases. Entries
        /// stay zero for markers that are not air bases.
        /// </summary>
        int[]                       _marker_count;
        /// <summary>
        /// Counter last passed to MakeSplay and handed back through OnInvoke. ClearSplay does not
        /// reset it.
        /// </summary>
        Counter                     _splay_counter;

        //
        // Fonts and paints
        //
        Paint                       _counter_font;
        Paint                       _aircraft_font;
        Paint                       _marker_font;
        Paint                       _count_font;
        Paint                       _order_font;
        Paint                       _hit_font;
        Paint                       _detail_font;
        Paint                       _radar_paint;
        Paint                       _anti_air_paint;
        Paint                       _anti_ship_paint;
        Paint                       _anti_sub_paint;
        Paint                       _land_attack_paint;
        Paint                       _anti_radiation_paint;
        Paint                       _shot_paint;
        Paint                       _range_paint;
        Paint                       _splay_line;
        /// <summary>
        /// Fill colour has alpha 0x7f, so wedges are half transparent over the map, and _splay_line
        /// outlines them afterwards.
        /// </summary>
        Paint                       _splay_fill;
        Paint                       _splay_font0;
        Paint                       _splay_font1;

        //
        // Constructor
        //
        public ForcesView(Scenario scenario, Context context) : base(scenario,context)
        {
            _scenario = scenario;

            // Decodes the shared sprite sheets (first instance only) and builds every paint.
            // Nothing in Initialize reads the scenario's contents.
            Initialize();
        }

        //
        // Really can't call this from the constructor as the scenario
        // isn't completely cooked yet.
        //
        public void Startup(HexCoor hex)
        {
            // Hands the scenario's chart file and the start hex to the two-argument Startup
            // overload before anything reads marker or counter positions.
            Startup(_scenario.ChartFile, hex);

            // Builds _marker_count, which DrawBaseCount indexes by marker position, so it must run
            // once the scenario's markers and counters exist.
            CountAirBases();

            _selected = null;
            // Starts each session with an empty hit list and no highlighted row.
            ClearHits();
        }

        //
        // Animate
        //
        public bool IsRunning
        {
            get { return _is_running; }
            set { _is_running = value; }
        }

        //
        // XXX: Must be called when the base capacity changes
        //
        public void Update()
        {
            // Rebuilds the whole cached array instead of adjusting entries, so markers added since
            // the last count are picked up too.
            CountAirBases();
        }

        //
        // Hits
        //
        public void ShowHits(List<Hit> hits)
        {
            // Each hit is appended after those already listed; nothing is cleared first, so
            // callers use ClearHits to start a fresh list.
            foreach (Hit hit in hits) {
                ShowHit(hit);
            }
        }

        public void ShowHit(Hit hit)
        {
            // The text is formatted once here and stored; DrawHits never reformats it.
            string s = _scenario.FormatHit(hit);

            _hit_strings.Add(s);
            _hits.Add(hit);
        }

        public void ClearHits()
        {
            // Resetting the selected row before emptying the lists keeps DrawHitDetail from
            // indexing into an emptied _hits.
            _hit_idx = -1;

            _hit_strings = new List<string>();
            _hits.Clear();
        }

        //
        // Selected Counter
        // 
        public Counter Selected
        {
            get { return _selected; }
            set { _selected = value; }
        }

        //
        // Mission Splay
        //
        public void MakeSplay(Counter counter, List<Macro> list)
        {
            // Stored before ClearSplay and kept even when no wedges get built, so OnInvoke reports
            // the last counter offered.
            this._splay_counter = counter;

            BaseItem item = counter.Base;

            // Any previous menu is dropped. A unit that is neither sea nor air ends with an empty
            // splay, which SplayHit treats as no menu at all.
            ClearSplay();

            if (item.IsSeaUnit()) {
                MakeSplay((SeaCounter)counter, list);
            }
            else if (item.IsAirUnit()) {
                MakeSplay((AirCounter)counter, list);
            }
        }

        void DrawShots(Canvas canvas)
        {
            // Shots are drawn in list order, so later shots overlap earlier ones.
            List<Shot> it = _scenario.Shots;

            for (int i = 0; i < it.Count; ++i) {
                Shot shot = it[i];
                DrawShot(canvas, shot);
            }
        }

        void DrawShot(Canvas canvas, Shot shot)
        {
            const int XRadius = 5;

            float xloc, yloc;
            // A shot's on-screen position is not stored; it is recomputed from launch time on
            // every frame.
            CurrentLoc(shot, out xloc, out yloc);

            Paint paint = ShotPaint(shot);

            // The shared load paint is switched to Fill for the dot and back to Stroke, because
            // the same paint objects outline range circles elsewhere (DrawLoad uses
            // _anti_air_paint). A black ring of the same 5-pixel radius then outlines the dot.
            paint.SetStyle(Paint.Style.Fill);
            canvas.DrawCircle(xloc, yloc, XRadius, paint);

            paint.SetStyle(Paint.Style.Stroke);
            canvas.DrawCircle(xloc, yloc, XRadius, _shot_paint);
        }

        Paint ShotPaint(Shot shot)
        {
            Load load = shot.Missile;

            // Flags are tested in a fixed priority, so a load with several roles takes the colour
            // of the first match: anti-ship, anti-sub, land attack, anti-radiation. A load with
            // none of these draws in the anti-air colour.
            if (load.HasFlag(XAntiShip))
                return _anti_ship_paint;

            if (load.HasFlag(XAntiSub))
                return _anti_sub_paint;

            if (load.HasFlag(XLandAttack))
                return _land_attack_paint;

            if (load.HasFlag(XAntiRadiation))
                return _anti_radiation_paint;

            return _anti_air_paint;
        }

        void CurrentLoc(Shot shot, out float x_loc, out float y_loc)
        {
            // Direction defaults to the straight pixel line between the launch hex and the aim
            // hex.
            double xdel = Xoffset(shot.To) - Xoffset(shot.From);
            double ydel = Yoffset(shot.To) - Yoffset(shot.From);

            // A shot with a target counter steers toward that target's current pixel location,
            // which DrawCounters has already updated this frame.
            if (shot.Target != null) {
                xdel = shot.Target.XLoc - Xoffset(shot.From);
                ydel = shot.Target.YLoc - Yoffset(shot.From);
            }

            // Path length in km comes from the hex distance even when the target has moved, so the
            // target only bends the direction. For example, 3 hexes at a HexSize of 10 gives a len
            // of 30 km.
            double len = HexCoor.Range(shot.From, shot.To) *
                          _scenario.Logic.HexSize;

            // Elapsed time as the seconds difference divided by 3600, used as hours against
            // Missile.Speed.
            double frac = (_scenario.CurrentTime.Total() - shot.Started) /
                           3600.0;

            // Distance flown divided by path length gives the share of the pixel delta covered.
            // For example, speed 600 for 0.025 h is 15 km of 30 km, so the dot sits halfway
            // between launch and aim.
            x_loc = (float)(Xoffset(shot.From) +
                            (frac * shot.Missile.Speed * xdel) / len);

            y_loc = (float)(Yoffset(shot.From) +
                            (frac * shot.Missile.Speed * ydel) / len);
        }

        void DrawRadar(Canvas canvas)
        {
            // Walks every hex with the shared _thex, so the per-hex overload must not reuse _thex
            // itself.
            for (int i = 0; i < _scenario.Width; ++i) {
                for (int j = 0; j < _scenario.Height; ++j) {
                    _thex.Set(i,j);
                    DrawRadar(canvas,_thex);
                }
            }
        }

        //
        // Draw hex radar
        //
        void DrawRadar(Canvas canvas, HexCoor hex)
        {
            List<Counter> list = _scenario.Counters(hex);

            for (int i = 0; i < list.Count; ++i) {

                Counter     counter = list[i];

                BaseItem    item = counter.Base;

                //
                // In this case, we don't actually know the force
                // through the base item. Must do another lookup.
                //
                Craft       craft = item.Base;

                SideValue   side = _scenario.SideOf(counter);

                // Sides under fog of war show no radar coverage.
                if (_scenario.IsFOW(side))
                    continue;

                if (!counter.HasRadar())
                    continue;

                // Each air counter gets its own circle or sector. A sea stack gets one circle,
                // drawn only when the loop reaches a flagship, and that circle also covers the
                // counters after it; non-flagship sea counters draw nothing on their own here.
                if (item.IsAirUnit()) {
                    DrawRadar(canvas, (AirCounter)counter,hex);
                }
                else if (item.IsSeaUnit() && counter.HasFlag(XFlagship)) {
                    DrawRadar(canvas,list,i,hex);
                }
            }
        }

        //
        // Draw radar for sea counters. On entry, we're on the
        // first AEW counter and need to look through the rest
        //
        void DrawRadar(Canvas canvas, List<Counter> list, int idx, HexCoor hex)
        {
            // The index is advanced past the flagship, so the scan below starts at the next
            // counter in the hex.
            SeaCounter  first_sea = (SeaCounter)list[idx++];

            BaseItem    first_item = first_sea.Base;
            Craft       first_craft  = first_item.Base;

            int normal_sig = _scenario.Logic.NominalSignature;
            int capability = first_craft.Capability;

            // The flagship and its followers are all rated with DetectionAEWAirRange at
            // Logic.NominalSignature, so their ranges compare on the same basis.
            double current = _scenario.Logic.DetectionAEWAirRange(capability,
                                                            normal_sig);

            float xoff = (float)first_sea.XLoc;
            float yoff = (float)first_sea.YLoc;

            //
            // Find largest region
            //
            for (; idx < list.Count; ++idx) {
                Counter     counter = list[idx];
                BaseItem    item = counter.Base;
                Craft       craft = item.Base;

                // The scan stops at the next flagship, which starts another group and is drawn on
                // its own pass. Air units in between are skipped.
                if (counter.HasFlag(XFlagship))
                    break;

                if (!item.IsSeaUnit())
                    continue;

                int capability1 = craft.Capability;
                double current1 = _scenario.Logic.DetectionAEWAirRange(capability1,
                                                                    normal_sig);
                // Keeps the widest range: with ranges of 40, 60 and 50 km, the circle uses 60.
                if (current1 > current)
                    current = current1;
            }

            // Converts km to pixels at HexHeight pixels per HexSize km. For example, with HexSize
            // 20 and HexHeight 64, 60 km becomes 192 pixels.
            float size = (float)(HexHeight * current / _scenario.Logic.HexSize);

            // Centred on the flagship's current location rather than on the hex centre.
            canvas.DrawCircle(xoff,yoff,size,_radar_paint);
        }

        void DrawRadar(Canvas canvas, AirCounter counter, HexCoor hex)
        {
            BaseItem item = counter.Base;
            Aircraft craft = (Aircraft)item.Base;

            float xoff = (float)counter.XLoc;
            float yoff = (float)counter.YLoc;

            // AEW aircraft show full-circle coverage; every other radar-carrying aircraft shows a
            // forward sector.
            if (craft.Notation == "AEW") {
                DrawCircleAirRadar(canvas,counter,xoff,yoff);
            }
            else {
                DrawPieRadar(canvas,counter,xoff,yoff);
            }
        }

        void DrawCircleAirRadar(Canvas canvas, Counter counter, float xoff, float yoff)
        {
            BaseItem item = counter.Base;
            Craft craft = item.Base;

            int capability = craft.Capability;
            int normal_sig = _scenario.Logic.NominalSignature;

            float detection_air_air = (float)_scenario.Logic.
                        DetectionAEWAirRange(capability, normal_sig);

            // Same km-to-pixel scaling as the sea radar, using the AEW detection range.
            float size = HexHeight * detection_air_air /
                            _scenario.Logic.HexSize;

            canvas.DrawCircle(xoff,yoff,size,_radar_paint);
        }

        void DrawPieRadar(Canvas canvas, AirCounter counter, float xoff, float yoff)
        {
            BaseItem item = counter.Base;
            Craft craft = item.Base;

            int capability = craft.Capability;
            int normal_sig = _scenario.Logic.NominalSignature;

            float detection_air_air = (float)_scenario.Logic.
                        DetectionAirAirRange(capability, normal_sig);

            // Uses air-to-air detection range rather than the AEW range, so ordinary aircraft get
            // a shorter radius.
            float size = HexHeight * detection_air_air /
                            _scenario.Logic.HexSize;

            double facing;

            // Aircraft without a usable facing (no orders, or an intercept with nothing to point
            // at) draw no sector at all.
            if (!Facing(counter,out facing))
                return;

            // Converts radians to degrees. Facing comes from y-down screen coordinates, which
            // matches Canvas arc angles measured clockwise from +x.
            float heading = (float)(180.0 * facing / Math.PI);
            float sweep = 60.0f;

            _draw_dest.Set(xoff-size,yoff-size,xoff+size,yoff+size);
            // Starts at heading+60 and sweeps -120, giving a 120-degree wedge centred on the
            // heading. useCenter=true closes the arc into a pie.
            canvas.DrawArc(_draw_dest,heading+sweep,-2*sweep,true,_radar_paint);
        }

        //
        // Number of visible counters in a stack
        //
        int NumInStack(List<Counter> list)
        {
            // Counts only the counters the scenario will show, so hidden counters take up no space
            // in the stack offset.
            int n = 0;

            for (int i = 0; i < list.Count; ++i) {
                Counter counter = list[i];

                if (_scenario.ShowCounter(counter))
                    ++n;
            }

            return n;
        }

        void DrawOwner(Canvas canvas, Counter counter)
        {
            // Only for counters of a side under fog of war. It overlays row XOwner of the sunk
            // sheet onto the rectangle the wreck was just drawn into.
            if (_scenario.IsFOW(_scenario.SideOf(counter))) {
                int form = XOwner;

                _draw_src.Set(0,form * XCounterHeight,
                                XCounterWidth,(form + 1) * XCounterHeight);

                canvas.DrawBitmap(_sunk,_draw_src,_draw_dest,null);
            }
        }

        //
        // Draw a counter
        //
        void DrawCounter(Canvas canvas, Counter counter, bool is_group,
                         HexCoor hex, float xoff, float yoff)
        {
            BaseItem item = counter.Base;
            Craft craft = item.Base;

            // Integer halves (32) centre the 64-pixel tile on xoff/yoff.
            float xorg = xoff - XCounterWidth / 2;
            float yorg = yoff - XCounterHeight / 2;

            //
            // 0 -> East	1 -> USA	2 -> USSR
            // 3 -> Japan	4 -> Chi	5 -> NATO
            // 6 -> ?		7 -> ???	8 -> ???
            //
            Bitmap    bitmap = _counters;
            // The nation row in the counter sheet is the item's Force value.
            int       form = item.Force;

            // Wrecks switch to the sunk sheet, with the row chosen by SunkIndex from the unit's
            // kind.
            if (counter.HasFlag(XSunkFlag)) {
                bitmap = _sunk;
                form = SunkIndex(counter);
            }

            //
            // Hide countries with FOW
            //
            if (!_scenario.ShowSide(counter))
                form = 6;

            _draw_src.Set(0,form * XCounterHeight,
                            XCounterWidth,(form + 1) * XCounterHeight);

            _draw_dest.Set(xorg,yorg,xorg+XCounterWidth,yorg+XCounterHeight);

            // The tile is drawn before any text, so labels drawn below land on top of it.
            canvas.DrawBitmap(bitmap,_draw_src,_draw_dest,null);

            // Wrecks get at most the owner overlay and no labels or range ring.
            if (counter.HasFlag(XSunkFlag)) {
                DrawOwner(canvas,counter);
                return;
            }

            //
            // Draw Counter notation
            //
            if (!_scenario.ShowGroup(counter)) {
                // When the scenario hides group details, only a generic Sea, Sub or Air label
                // appears and no range ring is drawn.
                DrawType(canvas,counter,xoff,yoff);
                return;
            }

            if (item.IsSeaUnit()) {
                DrawClass(canvas,(SeaCounter)counter,is_group,xoff,yoff);
            }
            else if (item.IsAirUnit()) {
                DrawAirframe(canvas,(AirCounter)counter,xoff,yoff);
                // Air counters also get their remaining-range ring, centred on the hex rather than
                // on the counter's own location.
                DrawRange(canvas,(AirCounter)counter,hex);
            }
        }

        void DrawRange(Canvas canvas, AirCounter counter, HexCoor hex,
                       bool middle = false)
        {
            // Counters of a side under fog of war never reveal their range.
            if (_scenario.IsFOW(_scenario.SideOf(counter)))
                return;

            BaseItem item = counter.Base;
            Aircraft air = (Aircraft)item.Base;

            // Remaining range is airframe range minus range used, scaled like radar. For example,
            // Range 500 minus 200 used, at HexSize 20 and HexHeight 64, gives 960 pixels.
            double range = air.Range - counter.RangeUsed;
            float xscaled = (float)(range * HexHeight / _scenario.Logic.HexSize);

            float axoff = Xoffset(hex);
            float ayoff = Yoffset(hex);

            // Rings smaller than one hex are skipped.
            if (xscaled >= HexHeight)
                canvas.DrawCircle(axoff,ayoff,xscaled,_range_paint);

            //
            // Midpoint
            //
            if (middle) {
                // Adds a second ring at half the remaining range, drawn only when DrawRanges asks
                // for it for the selected unit.
                canvas.DrawCircle(axoff,ayoff,xscaled/2,_range_paint);
            }
        }

        //
        // Sunk bitmap correspondance
        //
        int SunkIndex(Counter counter)
        {
            BaseItem item = counter.Base;

            Craft    craft = item.Base;

            // Undersea is tested before IsSeaUnit because a submarine also counts as a sea unit.
            // Anything neither sea nor air gets the burning-land row.
            if (craft.IsUndersea())
                return XSunkSub;

            if (item.IsSeaUnit())
                return XSunkShip;

            if (item.IsAirUnit())
                return XCrashedPlane;

            return XBurningLand;
        }

        void DrawType(Canvas canvas, Counter counter, float xoff, float yoff)
        {
            BaseItem item = counter.Base;
            Craft craft = item.Base;

            // Default label. Air units become "Air" and undersea sea units become "Sub".
            string notation = "Sea";

            if (item.IsAirUnit()) {
                notation = "Air";
            }
            else if (item.IsSeaUnit() && craft.IsUndersea()) {
                notation = "Sub";
            }

            DrawShadow(canvas,notation,xoff,yoff+6,1,_counter_font);
        }

        //
        // More general version of the above
        //
        void DrawClass(Canvas canvas, SeaCounter counter, bool is_group,
                       float xoff, float yoff)
        {
            BaseItem item = counter.Base;
            Seacraft seacraft = (Seacraft)item.Base;

            SeaGroup group = _scenario.Logic.ToSeaGroup(seacraft.Notation);

            string notation = seacraft.Notation;

            // The group name replaces the class notation only when the caller passes is_group
            // (from Scenario.IsGroup) and Logic knows a group for that notation.
            if (is_group && group != null) {
                notation = group.Name;
            }

            DrawShadow(canvas,notation,xoff,yoff+6,1,_counter_font);
        }

        void DrawAirframe(Canvas canvas, AirCounter counter, float xoff, float yoff)
        {
            BaseItem item = counter.Base;
            Aircraft craft = (Aircraft)item.Base;

            _builder.Clear();
            // The label is the flight size and the type notation; for example, Number 4 with
            // notation AEW reads "4 x AEW".
            _builder.AppendFormat("{0} x {1}",counter.Number,
                                          craft.Notation);

            DrawShadow(canvas,_builder.ToString(),xoff,yoff+4,1,_aircraft_font);
        }

        //
        // Initialize the paint by hand as we can't use xml without a lot 
        // of work.
        //
        void Initialize()
        {
            BitmapFactory.Options opt = new BitmapFactory.Options();

            // InScaled=false stops Android density scaling, so tile sizes stay equal to the
            // hard-coded 64- and 128-pixel constants used to cut rows.
            opt.InScaled = false;

            // The bitmaps are static, so only the first view decodes each one and later views
            // reuse it.
            if (_counters == null) {
                _counters = BitmapFactory.
                                        DecodeResource(Resources,
                                                       Resource.Drawable.counters,opt);
            }

            if (_mines == null) {
                _mines = BitmapFactory.
                                        DecodeResource(Resources,
                                                       Resource.Drawable.mines,opt);
            }


            if (_markers == null) {
                _markers = BitmapFactory.
                             DecodeResource(Resources,
                                Resource.Drawable.markers,opt);
            }

            if (_airbases == null) {
                _airbases = BitmapFactory.
                              DecodeResource(Resources,
                                 Resource.Drawable.airbases,opt);
            }

            if (_ports == null) {
                _ports = BitmapFactory.
                          DecodeResource(Resources,
                             Resource.Drawable.ports,opt);
            }

            if (_missiles == null) {
                _missiles = BitmapFactory.
                              DecodeResource(Resources,
                                 Resource.Drawable.missilesites,opt);
            }

            if (_sunk == null) {
                _sunk = BitmapFactory.
                              DecodeResource(Resources,
                                 Resource.Drawable.sunk,opt);
            }

            // Paints are per instance and rebuilt on each construction, unlike the shared bitmaps.
            _counter_font = new Paint();
            _counter_font.Color = Color.Rgb(0xff,0xff,0xff);
            _counter_font.TextSize = 14;
            _counter_font.TextAlign = Paint.Align.Center;

            _aircraft_font = new Paint();
            _aircraft_font.Color = Color.Rgb(0xff,0xff,0xff);
            _aircraft_font.TextSize = 12;
            _aircraft_font.TextAlign = Paint.Align.Center;

            _marker_font = new Paint();
            _marker_font.Color = Color.Rgb(0xff,0xff,0xff);
            _marker_font.TextSize = 10;
            _marker_font.TextAlign = Paint.Align.Center;

            _radar_paint = new Paint();
            _radar_paint.Color = Color.Rgb(0xeb,0xeb,0x00); 
            _radar_paint.SetStyle(Paint.Style.Stroke);

            _anti_air_paint = new Paint();
            _anti_air_paint.Color = Color.Rgb(0x00,0xff,0xff); 
            _anti_air_paint.SetStyle(Paint.Style.Stroke);

            _anti_ship_paint = new Paint();
            _anti_ship_paint.Color = Color.Rgb(0x00,0xff,0x00); 
            _anti_ship_paint.SetStyle(Paint.Style.Stroke);

            _anti_sub_paint = new Paint();
            _anti_sub_paint.Color = Color.Rgb(0x00,0x00,0xff); 
            _anti_sub_paint.SetStyle(Paint.Style.Stroke);

            _land_attack_paint = new Paint();
            _land_attack_paint.Color = Color.Rgb(0xff,0x00,0xff); 
            _land_attack_paint.SetStyle(Paint.Style.Stroke);

            _anti_radiation_paint = new Paint();
            _anti_radiation_paint.Color = Color.Rgb(0xff,0x80,0x00); 
            _anti_radiation_paint.SetStyle(Paint.Style.Stroke);

            _shot_paint = new Paint();
            _shot_paint.Color = Color.Rgb(0x00,0x00,0x00); 
            _shot_paint.SetStyle(Paint.Style.Stroke);

            _range_paint = new Paint();
            _range_paint.Color = Color.Rgb(0x00,0x00,0x00); 
            _range_paint.SetStyle(Paint.Style.Stroke);

            _order_font = new Paint();
            _order_font.Color = Color.Rgb(0xff,0xff,0xff);
            _order_font.TextSize = 12;
            _order_font.TextAlign = Paint.Align.Center;

            _hit_font = new Paint();
            _hit_font.Color = Color.Rgb(0xff,0x64,0x00);
            _hit_font.TextSize = 28;
            _hit_font.TextAlign = Paint.Align.Center;
            // Hit text is outlined rather than filled. DrawHits also uses this paint for the box
            // around the selected row, so style and width apply to both.
            _hit_font.SetStyle(Paint.Style.Stroke);
            _hit_font.StrokeWidth = 2;

            _detail_font = new Paint();
            _detail_font.Color = Color.Rgb(0xff,0x64,0x00);
            _detail_font.TextSize = 14;
            _detail_font.TextAlign = Paint.Align.Center;
            _detail_font.SetStyle(Paint.Style.Stroke);
            _detail_font.StrokeWidth = 2;

            _count_font = new Paint();
            _count_font.Color = Color.Rgb(0xff,0xff,0xff);
            _count_font.TextSize = 12;
            _count_font.TextAlign = Paint.Align.Center;

            _splay_line = new Paint();
            _splay_line.Color = Color.Rgb(0x19,0x7f,0xb2);
            _splay_line.SetStyle(Paint.Style.Stroke);

            _splay_fill = new Paint();
            _splay_fill.Color = Color.Argb(0x7f,0x00,0x19,0x33);
            _splay_fill.SetStyle(Paint.Style.Fill);

            _splay_font0 = new Paint();
            _splay_font0.Color = Color.Rgb(0xff,0xff,0xff);
            _splay_font0.TextAlign = Paint.Align.Center;
            _splay_font0.TextSize = 22;

            _splay_font1 = new Paint();
            _splay_font1.Color = Color.Rgb(0xff,0xff,0xff);
            _splay_font1.TextAlign = Paint.Align.Center;
            _splay_font1.TextSize = 15;

            // The array index matches the objective side value cast to int in DrawObjective.
            _objective_paint[0] = new Paint();
            _objective_paint[0].Color = Color.Rgb(0x00,0x00,0xff);
            _objective_paint[0].SetStyle(Paint.Style.Stroke);
            _objective_paint[0].StrokeWidth = 2;;

            _objective_paint[1] = new Paint();
            _objective_paint[1].Color = Color.Rgb(0xff,0x00,0x00);
            _objective_paint[1].SetStyle(Paint.Style.Stroke);
            _objective_paint[1].StrokeWidth = 2;;
        }

        //
        // Draw a marker
        //
        void DrawMarkers(Canvas canvas)
        {
            for (int i = 0; i < _scenario.Markers.Count; ++i) {
                // The marker's index is passed on so DrawBaseCount can read the parallel
                // _marker_count entry.
                DrawMarker(canvas,i);
            }
        }

        void DrawMarker(Canvas canvas, int idx)
        {
            Marker       marker = _scenario.Markers[idx];

            int          form = marker.Force;
            HexCoor      hex = marker.Coor;

            float        xoff = Xoffset(hex);
            float        yoff = Yoffset(hex);

            float        xorg = xoff - XMarkerSize / 2;
            float        yorg = yoff - XMarkerSize / 2;

            _draw_src.Set(0,form * XMarkerSize,
                            XMarkerSize,(form + 1) * XMarkerSize);

            _draw_dest.Set(xorg,yorg,xorg+XMarkerSize,yorg+XMarkerSize);

            // Marker types without a sheet draw no icon but still get their name and notation.
            Bitmap draw = MarkerPix(marker.Type);

            if (draw != null)
                canvas.DrawBitmap(draw,_draw_src,_draw_dest,null);

            // The name goes 28 pixels below the marker centre (see DrawName), clear of the centre
            // text lines.
            DrawName(canvas,marker.Type,marker.Name,xoff,yoff);

            DrawNotation(canvas,idx);
        }

        void DrawNotation(Canvas canvas, int idx)
        {
            Marker   marker = _scenario.Markers[idx];

            int      force = marker.Force;
            HexCoor  hex = marker.Coor;

            // The side comes from OrderOfBattle's per-force table, because a marker carries a
            // force number rather than a side.
            SideValue   side = _scenario.OrderOfBattle.Setting.SideOf[force];

            bool        shift = false;

            switch(marker.Type) {
            case MarkerType.XAirBaseMarker:
                // Base aircraft counts are shown only for sides not under fog. shift records that
                // the centre line is now taken.
                if (!_scenario.IsFOW(side)) {

                    DrawBaseCount(canvas,idx,hex);

                    shift = true;
                }
                break;

            case MarkerType.XMissileSiteMarker:

                // Missile sites always go through DrawLoad, which decides visibility itself and
                // sets shift only when it writes text.
                DrawLoad(canvas,(MissileSite)marker,ref shift);
                break;
            }

            // Damage is drawn for every marker, after any type-specific line, and is offset
            // further when shift is set.
            DrawDamage(canvas,marker,shift);
        }

        void DrawBaseCount(Canvas canvas, int idx, HexCoor hex)
        {
            float xoff = Xoffset(hex);
            float yoff = Yoffset(hex);

            // Reads the cached count, so the number stays as of the last Startup or Update until
            // one of them runs again.
            DrawShadow(canvas,_marker_count[idx].ToString() + " Aircraft",
                               xoff,yoff,1,_count_font);
        }

        void DrawLoad(Canvas canvas, MissileSite marker, ref bool shift)
        {
            HexCoor  hex = marker.Coor;

            float xoff = Xoffset(hex);
            float yoff = Yoffset(hex);

            // Sites without radar show only the No Radar text and get no range circle.
            if (marker.HasFlag(XNoRadar)) {
                DrawShadow(canvas,MsgNoRadar,xoff,yoff,1,_count_font);
                shift = true;
                return;
            }
            else {
                int         force = marker.Force;

                SideValue   side = _scenario.OrderOfBattle.Setting.SideOf[force];

                // The missile count and load description appear only for sides not under fog; for
                // example, Number 12 reads "12 " followed by Load.Desc().
                if (!_scenario.IsFOW(side)) {

                    int         n = marker.Number;
                    Load        load = marker.Missile;

                    _builder.Clear();
                    _builder.AppendFormat("{0} {1}",n,load.Desc());

                    DrawShadow(canvas,_builder.ToString(),xoff,yoff,1,_count_font);

                    shift = true;
                }
            }

            //
            // Radius
            //
            Load load1 = marker.Missile;

            // For radar-equipped sites, the circle below is drawn whether or not the text above
            // was shown, in the anti-air stroke colour, with km scaled to pixels as for radar.
            double range = load1.Range;
            float size = (float)(HexHeight * range / _scenario.Logic.HexSize);

            canvas.DrawCircle(xoff,yoff,size,_anti_air_paint);
        }

        void DrawDamage(Canvas canvas, Marker marker, bool shift)
        {
            HexCoor hex = marker.Coor;

            float xoff = Xoffset(hex);
            float yoff = Yoffset(hex);

            // frac is the remaining life in the marker's own units; zero means destroyed.
            double  frac = marker.Size - marker.Damage;

            //
            // Does this still have life?
            //
            if (frac == 0) {

                // Destroyed markers get the burning-land tile from the sunk sheet over their icon
                // and no percentage.
                float xorg = xoff - XCounterWidth / 2;
                float yorg = yoff - XCounterHeight / 2;

                int form = XBurningLand;

                _draw_src.Set(0,form * XCounterHeight,
                                XCounterWidth,(form + 1) * XCounterHeight);

                _draw_dest.Set(xorg,yorg,xorg+XCounterWidth,yorg+XCounterHeight);

                canvas.DrawBitmap(_sunk,_draw_src,_draw_dest,null);
                return;
            }

            _builder.Clear();
            // Remaining life as an integer percentage of Size, truncated. For example, Size 10
            // with Damage 3 gives 70%.
            _builder.AppendFormat("{0}%",(int)(100 *frac / marker.Size));

            // Lowered 6 pixels, and another 6 when a base count or site line already sits at the
            // centre, so the two lines do not overlap.
            yoff += 6;;

            //
            // In case there are both
            //
            if (shift)
                yoff += 6;

            DrawShadow(canvas,_builder.ToString(),xoff,yoff,1,_count_font);
        }

        Bitmap MarkerPix(MarkerType type)
        {
            switch(type) {
            case MarkerType.XPortMarker:
                return _ports;

            case MarkerType.XAirBaseMarker:
                return _airbases;

            case MarkerType.XMissileSiteMarker:
                return _missiles;

            case MarkerType.XLocationMarker:
                return _markers;
            }

            // Unknown marker types return null, and DrawMarker then skips the bitmap.
            return null;
        }

        void DrawName(Canvas canvas, MarkerType type, string name,
                                        float xoff, float yoff)
        {
            const int offset = 28;

            DrawShadow(canvas,name,xoff,yoff+offset,1,_marker_font);
        }

        //
        // Draw mines
        //
        void DrawMines(Canvas canvas)
        {
            // Same full-grid walk with the shared _thex as the radar pass.
            for (int i = 0; i < _scenario.Width; ++i) {
                for (int j = 0; j < _scenario.Height; ++j) {
                    _thex.Set(i,j);
                    DrawMines(canvas,_thex);
                }
            }
        }

        void DrawMines(Canvas canvas, HexCoor hex)
        {
            // Each hex holds six mine strengths indexed by force, and zero means none. Mines(hex)
            // is read again for the value passed on.
            for (int i = 0; i < 6; ++i) {
                if (_scenario.Mines(hex)[i] != 0) {
                    DrawMine(canvas,hex,i,_scenario.Mines(hex)[i]);
                }
            }
        }

        void DrawMine(Canvas canvas, HexCoor hex,  int force, int strength)
        {
            float xoff = Xoffset(hex);
            float yoff = Yoffset(hex);

            float xorg = xoff - XMineSize / 2;
            float yorg = yoff - XMineSize / 2;

            // The tile row is the force index; tiles are 128 pixels, twice the counter size, and
            // the strength number is drawn at the hex centre.
            _draw_src.Set(0,force * XMineSize,
                            XMineSize,(force + 1) * XMineSize);

            _draw_dest.Set(xorg,yorg,xorg+XMineSize,yorg+XMineSize);

            canvas.DrawBitmap(_mines,_draw_src,_draw_dest,null);

            xoff = Xoffset(hex);
            yoff = Yoffset(hex);

            DrawShadow(canvas,strength.ToString(),xoff,yoff+6,
                       1,_counter_font);
        }

        //
        // Get current location of counter
        //
        void CurrentLoc(SeaCounter counter, HexCoor hex)
        {
            // Defaults to the hex centre, which is used whenever the counter has no orders or
            // animation is off.
            double           xnew = Xoffset(hex);
            double           ynew = Yoffset(hex);

            // Interpolates only while running with XContinuous set, and only along the first
            // order.
            if (counter.Orders.Count != 0 && _is_running && XContinuous) {

                BaseItem       item  = counter.Base;
                SeaMission     order  = counter.Orders[0];

                double         tcurrent = _scenario.CurrentTime.Total();
                double         tfrom = counter.Starting.Total();

                // Hours since the counter started, from the seconds difference divided by 3600.
                double         time = (tcurrent - tfrom) / 3600.0;
                int            speed = order.Speed;

                int            kmove = _scenario.Logic.MinSpeed();

                // Speed is rounded down to a whole multiple of MinSpeed by integer division; for
                // example, speed 25 with MinSpeed 10 becomes 20.
                speed = kmove * (speed / kmove);

                double         len = time * speed;

                int            hexlen = _scenario.Logic.HexSize;

                int            index = 0;

                //
                // len in km, how far have we gone?
                //
                while (len >= hexlen) {
                    // Whole hexes travelled become index, and len keeps the km into the current
                    // hex. For example, 1.5 h at 20 km/h is 30 km; with a HexSize of 20 that gives
                    // index 1 and len 10.
                    len -= hexlen;
                    ++index;
                }

                //
                // Linerp happens along this path
                //
                if (index + 1 < order.Path.Count) {

                    // Interpolates linearly between path hex index and index+1. The example above
                    // puts the counter halfway between Path[1] and Path[2].
                    HexCoor p0 = order.Path[index];
                    HexCoor p1 = order.Path[index+1];

                    double xfrom = Xoffset(p0);
                    double yfrom = Yoffset(p0);

                    double xdel = Xoffset(p1) - Xoffset(p0);
                    double ydel = Yoffset(p1) - Yoffset(p0);

                    xnew = (xdel * len) / hexlen + xfrom;
                    ynew = (ydel * len) / hexlen + yfrom;
                }
                else {
                    // Past the last segment, the counter parks on the final path hex.
                    HexCoor p = order.Path[order.Path.Count - 1];

                    xnew = Xoffset(p);
                    ynew = Yoffset(p);
                }
            }

            // The location is written on every call, so XLoc/YLoc are current for each counter the
            // draw pass visits, shown or not.
            counter.CurrentLoc(xnew,ynew);
        }

        Time Starting(AirCounter counter, AirMission order)
        {
            // Dynamic orders are timed from their own start; all others from when the counter
            // started.
            if (_scenario.IsDynamicOrder(order))
                return order.Starting;

            return counter.Starting;
        }

        //
        // 0.3.3 registration demands we retrofit XLoc YLoc in the
        // original scenario structures. They should have been there in
        // the first place. Dole out synchronization incrementally
        // in drawing.
        //
        void SyncLocation(Counter counter, Mission order, HexCoor hex)
        {
            // -1 in either coordinate means never positioned. The counter takes its hex centre
            // first, then an unpositioned order copies the counter's location as its flight start.
            // The order of the two tests matters, because the order must copy a position that has
            // already been filled.
            if (counter.XLoc == -1 || counter.YLoc == -1)
                counter.CurrentLoc(Xoffset(hex),Yoffset(hex));

            if (order.XLoc == -1 || order.YLoc == -1)
                order.CurrentLoc(counter.XLoc,counter.YLoc);
        }
 
        void CurrentStation(AirCounter counter, HexCoor hex)
        {
            double xnew = Xoffset(hex);
            double ynew = Yoffset(hex);

            // Only the first mission of the first order list is followed.
            AirMission thismission = counter.Orders[0][0];

            //
            // Align target center hex with current timeline
            //
            double xto = Xoffset(thismission.Thex);
            double yto = Yoffset(thismission.Thex);

            Counter target = thismission.Target;

            // The counter keeps its hex offset relative to the target's drift. If the target now
            // sits 10 pixels right of and 5 pixels below the centre of mission hex Thex, the
            // counter moves by the same 10 and 5.
            xnew += target.XLoc - xto;
            ynew += target.YLoc - yto;

            counter.CurrentLoc(xnew,ynew);
        }

        //
        //  See if we should move past the current hex.
        //  Note: We've already been through BeginTurn/EndTurn.
        //        
        //  Unlike sea counters, we don't invent intermediate
        //  counter.CurrentLocation in order to follow a path. We
        //  simple move from one hex to another.
        //
        void CurrentLoc(AirCounter counter, HexCoor hex)
        {
            // Defaults to the hex centre for counters not in an operation, or when animation is
            // off.
            double xnew = Xoffset(hex);
            double ynew = Yoffset(hex);

            //
            // XAE handled by parent counter.
            //
            if (counter.HasFlag(XInOperation) &&
                counter.Orders.Count != 0 && counter.Orders[0].Count != 0) {

                // Only counters flagged XInOperation that have at least one mission move along a
                // path.
                AirMission order = counter.Orders[0][0];

                // Syncing first guarantees order.XLoc/YLoc are a valid start point for the slope
                // below.
                SyncLocation(counter, order, hex);

                if (_is_running && XContinuous) {

                    if (_scenario.IsStationKeeping(order)) {
                        // Station keeping tracks the target's drift and skips the flight-path
                        // arithmetic.
                        CurrentStation(counter, hex);
                        return;
                    }
                    else {

                        //
                        // Slope of flight path
                        //
                        HexCoor from = order.From;
                        HexCoor to = order.To;

                        // The delta runs from the order's recorded start point, not from the
                        // centre of order.From, to the centre of the destination hex.
                        double xdel = Xoffset(to) - order.XLoc;
                        double ydel = Yoffset(to) - order.YLoc;

                        //
                        // Time baby
                        //
                        int    range = HexCoor.Range(from,to);
                        int    speed = order.Speed;

                        // Loitering flights move at their speed scaled by Logic.LoiterSpeed.
                        if (order.Loiter != 0)
                            speed = (int)(speed * _scenario.Logic.LoiterSpeed);

                        // Path length in km comes from the hex distance, which is zero when From
                        // and To are the same hex.
                        double targetlen = _scenario.Logic.HexSize * range;

                        if (targetlen == 0) {
                            // Same-hex legs fall back to the pixel distance converted to km with
                            // HexSize/HexHeight, so a flight from an offset start point still has
                            // a length.
                            targetlen = Math.Sqrt(xdel*xdel + ydel*ydel);
                            targetlen *= _scenario.Logic.HexSize/HexHeight;
                        }

                        // A length that is still zero means the flight is already there; it goes
                        // to the destination centre without dividing by zero.
                        if (targetlen == 0) {
                            xnew = Xoffset(to);
                            ynew = Yoffset(to);
                        }
                        else {
                            Time starting = Starting(counter,order);

                            double         tcurrent = _scenario.CurrentTime.Total();
                            double         tfrom = starting.Total();

                            double         time = (tcurrent - tfrom) / 3600.0;
                            double         km1 = time * speed;

                            //
                            // For loitering, move back and forth above
                            // the hex.
                            //
                            int            sweep = 1;

                            // Without loiter, the distance is clamped so the flight holds at its
                            // destination. With loiter, each full leg flips sweep so the flight
                            // bounces: with a targetlen of 100, km1 250 becomes 150 with sweep -1,
                            // then 50 with sweep +1.
                            if (km1 > targetlen) {

                                if (order.Loiter == 0)
                                    km1 = targetlen;

                                while (km1 > targetlen) {
                                    km1 -= targetlen;
                                    sweep *= -1;
                                }
                            }

                            // Sweep +1 measures from the start point toward To, and sweep -1
                            // measures back from To toward the start. For example, 50 of 100 with
                            // sweep +1 lands at the midpoint of the leg.
                            xnew = (xdel*sweep*km1)/targetlen +
                                   (sweep == 1 ? order.XLoc : Xoffset(to));

                            ynew = (ydel*sweep*km1)/targetlen +
                                   (sweep == 1 ? order.YLoc : Yoffset(to));
                        }
                    }
                }
            }

            // Writes the position on every call, including for grounded and non-operating
            // counters.
            counter.CurrentLoc(xnew,ynew);
        }

        void DrawOrders(Canvas canvas, bool surface, bool annotate)
        {
            // Full-grid walk using the shared _thex, like the radar and mine passes.
            for (int i = 0; i < _scenario.Width; ++i) {
                for (int j = 0; j < _scenario.Height; ++j) {
                    _thex.Set(i,j);
                    DrawOrders(canvas,_thex,surface,annotate);
                }
            }
        }

        //
        // Variant of code above which does counter orders along with counter
        // pixel location.
        // 
        void DrawCounters(Canvas canvas)
        {
            for (int i = 0; i < _scenario.Width; ++i) {
                for (int j = 0; j < _scenario.Height; ++j) {
                    _thex.Set(i,j);
                    DrawCounters(canvas,_thex);
                }
            }
        }         

        void DrawCounters(Canvas canvas, HexCoor hex)
        {
            // In animated mode each counter is drawn at its own XLoc/YLoc; otherwise counters are
            // stacked on the hex centre.
            if (_is_running && XContinuous) {
                DrawCountersLine(canvas,hex);
            }
            else {
                DrawCountersHex(canvas,hex);
            }
        }

        void DrawCountersHex(Canvas canvas, HexCoor hex)
        {
            List<Counter>       counters = _scenario.Counters(hex);

            int                 n = NumInStack(counters);

            //
            // Nothing to do
            //
            if (n == 0)
                return;

            // Stack offsets step 4 pixels per visible counter and are centred on the hex. For
            // example, with n = 3, del is 4 and counters land at +4, 0 and -4 on both axes.
            int                 del = (n - 1) * 4 / 2;

            float               xstep = Xoffset(hex) + del;
            float               ystep = Yoffset(hex) + del;

            // Walked backwards so index 0 is drawn last and ends up on top of the stack.
            for (int i = counters.Count - 1; i >= 0; --i) {

                Counter       counter = counters[i];

                BaseItem      item = counter.Base;

                bool          is_group = _scenario.IsGroup(hex,i);

                if (item.IsAirUnit()) {
                    // Positions are updated for hidden counters too, because shots, intercepts and
                    // station keeping read them.
                    CurrentLoc((AirCounter)counter,hex);
                }
                else {
                    CurrentLoc((SeaCounter)counter,hex);
                }

                if (_scenario.ShowCounter(counter)) {
                    DrawCounter(canvas,counter,is_group,hex,xstep,ystep);
                    // Only shown counters use up a stack slot, which matches the count from
                    // NumInStack.
                    xstep -= 4;
                    ystep -= 4;
                 }
            }
        }

        //
        // Alternate drawing routine that draws counters at
        // their respective location.
        //
        void DrawCountersLine(Canvas canvas, HexCoor hex)
        {
            List<Counter>       counters = _scenario.Counters(hex);

            for (int i = counters.Count - 1; i >= 0; --i) {

                Counter       counter = counters[i];

                BaseItem      item = counter.Base;

                bool          is_group = _scenario.IsGroup(hex,i);

                if (item.IsAirUnit()) {
                    CurrentLoc((AirCounter)counter,hex);
                }
                else {
                    CurrentLoc((SeaCounter)counter,hex);
                }

                if (_scenario.ShowCounter(counter)) {
                    // Each counter is drawn at its own interpolated location, with no stack
                    // offset.
                    DrawCounter(canvas,counter,is_group,hex,
                                    (float)counter.XLoc,(float)counter.YLoc);
                }
            }
        }

        //
        // Draw all orders for the hex
        //
        void DrawOrders(Canvas canvas, HexCoor hex, bool surface, bool annotate)
        {
            List<Counter>       counters = _scenario.Counters(hex);

            for (int i = 0; i < counters.Count; ++i) {

                Counter       counter = counters[i];

                SideValue   side = _scenario.SideOf(counter);

                // Sides under fog of war show no orders.
                if (_scenario.IsFOW(side))
                    continue;

                DrawOrders(canvas,counter,hex,surface,annotate);
            }
        }

        //
        // Draw counter orders, if any
        //
        void DrawOrders(Canvas canvas, Counter counter, HexCoor hex, bool surface, bool annotate)
        {
            BaseItem    item = counter.Base;

            // surface selects sea or air orders, so Redraw can layer the two kinds in separate
            // passes.
            if (item.IsSeaUnit()) {
                if (surface)
                    DrawSeaOrders(canvas,(SeaCounter)counter,hex,annotate);
            }
            else if (item.IsAirUnit()) {
                if (!surface)
                    DrawAirOrders(canvas,(AirCounter)counter,annotate);
            }
        }

        void DrawSeaOrders(Canvas canvas, SeaCounter counter, HexCoor hex, bool annotate)
        {
            //
            // Trim double overlap
            //
            List<SeaMission>    list = counter.Orders;
            bool                trim = true;
            // starting is passed by ref through every order, so each annotation's time window
            // begins where the previous one ended.
            int                 starting = counter.Starting.Total();

            for (int i = 0; i < list.Count; ++i) {

                SeaMission      order = list[i];

                DrawSeaOrder(canvas,counter,order,ref starting,trim,annotate);

                // Orders up to and including the first zero-duration one are drawn trimmed; all
                // later ones are untrimmed.
                if (order.Duration == 0)
                    trim = false;
            }
        }

        void DrawAirOrders(Canvas canvas, AirCounter counter, bool annotate)
        {
            List<List<AirMission>> missions = counter.Orders;

            for (int i = 0; i < missions.Count; ++i) {
                List<AirMission>    order = missions[i];
                DrawAirOrders(canvas,counter,order,annotate);
            }
        }

        void DrawAirOrders(Canvas canvas, AirCounter counter, List<AirMission> list, bool annotate)
        {
            bool                trim = true;
            // Each air order list restarts from the counter's start time, and only its first leg
            // is trimmed.
            int                 starting = counter.Starting.Total();

            for (int i = 0; i < list.Count; ++i) {

                AirMission      order = list[i];

                DrawAirOrder(canvas,counter,order,trim,ref starting,annotate);
                trim = false;
            }
        }

        void DrawSeaOrder(Canvas canvas, SeaCounter counter,
                          SeaMission order, ref int starting,
                          bool trim, bool annotate)
        {
            // Path[0] is read unconditionally, so every sea order needs at least one hex.
            HexCoor first = order.Path[0];

            //
            // If this is a stay-in-place mission, special case it.
            //
            if (order.Path.Count == 1) {
                // Single-hex orders get either an annotation 12 pixels above the hex centre or a
                // ring one hex height in radius.
                float xoff1 = Xoffset(first);
                float yoff1 = Yoffset(first);

                if (annotate) {
                    OrderAnnotate(canvas,counter,order,ref starting,xoff1,yoff1-12);
                }
                else {
                    canvas.DrawCircle(xoff1,yoff1,HexHeight,_stroke_paint);
                }

                return;
            }

            //
            // Otherwise, draw mission in the middle of the path
            //
            HexCoor middle = order.Path[(order.Path.Count - 1)/2];

            // The label sits on path hex (Count-1)/2: index 2 of 5, or index 1 of 4.
            float xoff = Xoffset(middle);
            float yoff = Yoffset(middle);

            if (annotate) {
                OrderAnnotate(canvas,counter,order,
                              ref starting,xoff,yoff-12);
            }
            else {
                // The path itself goes to the inherited DrawPath, with trim passed through.
                DrawPath(canvas,order.Path,trim);
            }
        }

        //
        // We trim the outbound from/end target, and use the
        // order.Starting delay (if any) to select our window
        // of time.
        //
        void DrawAirOrder(Canvas canvas, AirCounter counter,
                          AirMission order, bool trim, 
                          ref int starting, bool annotate)
        {
            if (annotate) {
                //
                // Put the text in the middle of the takeoff
                // and the target
                //
                float xoff = (Xoffset(order.From) + Xoffset(order.To)) / 2;
                float yoff = (Yoffset(order.From) + Yoffset(order.To)) / 2;

                // The takeoff delay is added to the running start before the time window is drawn,
                // so the window opens at takeoff.
                starting += order.Takeoff;

                OrderAnnotate(canvas,counter,order,
                              ref starting,xoff,yoff);
                return;
            }

            DrawFlyValue    fly_value = FlyValue(order);

            float xfrom = Xoffset(order.From);
            float yfrom = Yoffset(order.From);

            float xto = Xoffset(order.To);
            float yto = Yoffset(order.To);

            //
            // Special case lookups of dogfight and reintercept
            //
            if (order.Flight == _scenario.Logic.InterceptCode) {

                // An intercept that starts and ends in one hex is drawn as a dogfight at that hex.
                if (order.From.Equals(order.To)) {
                    DrawIntercept(canvas,xto,yto,_dogfight_paint);
                    return;
                }

                // Intercepts of two hexes or less draw no line.
                if (HexCoor.Range(order.From,order.To) <= 2)
                    return;

                // Longer intercepts aim the line at the target's current pixel location.
                if (order.Target != null) {
                    xto = (float)order.Target.XLoc;
                    yto = (float)order.Target.YLoc;
                }
            }

            // Dynamic orders always use the intercept paint, and return before the same-hex ring
            // below.
            if (_scenario.IsDynamicOrder(order)) {
                DrawFly(canvas,xfrom,yfrom,xto,yto,trim,_intercept_paint,
                                                                fly_value);
                return;
            }

            if (order.From.Equals(order.To)) {
                // Static orders that stay in one hex get a ring one hex height in radius instead
                // of a line.
                canvas.DrawCircle(xfrom,yfrom,HexHeight,_stroke_paint);
                return;
            }

            DrawFly(canvas,xfrom,yfrom,xto,yto,trim,_fly_paint,fly_value);
        }

        DrawFlyValue FlyValue(AirMission order)
        {
            // Maps flight codes to line styles; any unrecognised code, including intercept, draws
            // as FlyTo.
            if (order.Flight == _scenario.Logic.AttackCode) {
                return DrawFlyValue.Attack;
            }

            if (order.Flight == _scenario.Logic.PatrolCode) {
                return DrawFlyValue.Patrol;
            }

            if (order.Flight == _scenario.Logic.LandCode) {
                return DrawFlyValue.Land;
            }

            return DrawFlyValue.FlyTo;
        }

        //
        // Sea order annotations
        //
        void OrderAnnotate(Canvas canvas, SeaCounter counter,
                           SeaMission order, ref int starting,
                           float xoff, float yoff)
        {
            // Sea annotations are a description line and, 16 pixels below it, a time window.
            string desc = _scenario.OrderDesc(counter,order);

            DrawShadow(canvas,desc,xoff,yoff+6,1,_order_font);

            yoff += 16;

            int duration = _scenario.OrderDuration(counter,order);

            _builder.Clear();

            // starting counts seconds and hours wrap at 24. For example, 30600 gives 0830, and a
            // duration of 5400 brings it to 36000, so the window reads "0830-1000".
            int h0 = starting / 3600 % 24;
            int m0 = (starting % 3600) / 60;

            // Advancing starting here chains the next order's window onto this one.
            starting += duration;

            int h1 = starting / 3600 % 24;
            int m1 = (starting % 3600) / 60;

            _builder.AppendFormat("{0:d2}{1:d2}-{2:d2}{3:d2}",
                                   h0,m0,h1,m1);

            DrawShadow(canvas,_builder.ToString(),xoff,yoff+6,1,_order_font);
        }

        //
        // Air order anotations
        //
        void OrderAnnotate(Canvas canvas, AirCounter counter,
                           AirMission order, ref int starting,
                           float xoff, float yoff)
        {
            string desc = _scenario.OrderDesc(counter,order);

            DrawShadow(canvas,desc,xoff,yoff+6,1,_order_font);

            // Dynamic orders show only their description and do not advance starting.
            if (_scenario.IsDynamicOrder(order))
                return;

            yoff += 16;

            int duration = _scenario.OrderDuration(counter,order);

            _builder.Clear();

            int h0 = starting / 3600 % 24;
            int m0 = (starting % 3600) / 60;

            starting += duration;

            int h1 = starting / 3600 % 24;
            int m1 = (starting % 3600) / 60;

            _builder.AppendFormat("{0:d2}{1:d2}-{2:d2}{3:d2}",
                                   h0,m0,h1,m1);

            DrawShadow(canvas,_builder.ToString(),xoff,yoff+6,1,_order_font);            
        }

        bool Facing(AirCounter counter, out double facing)
        {
            facing = 0;

            // Counters with no orders have no facing, and DrawPieRadar then skips them.
            if (counter.Orders.Count == 0 || counter.Orders[0].Count == 0)
                return false;

            AirMission order = counter.Orders[0][0];

            //
            // Easy -- point towards our current target
            //
            if (order.Flight == _scenario.Logic.InterceptCode && XContinuous) {

                //
                // Unnecessary mustering at home
                //
                if (order.From.Equals(order.To) &&
                    order.From.Equals(order.Thex)) {
                    // An intercept still at home, with From, To and Thex all equal, has no
                    // direction to face.
                    return false;
                }

                Counter target = order.Target;

                if (target == null)
                    return false;

                double xdel = target.XLoc - counter.XLoc;
                double ydel = target.YLoc - counter.YLoc;

                // A zero vector gives no heading, so no facing is reported.
                if (xdel == 0 && ydel == 0)
                    return false;

                // Atan2 is taken in y-down screen coordinates, so the angle grows clockwise,
                // matching the Canvas arc convention used by DrawPieRadar.
                facing = Math.Atan2(ydel,xdel);
                return true;
            }

            // Any case other than an intercept in continuous mode defers to the scenario's own
            // facing.
            return _scenario.Facing(counter,out facing);
        }

        void DrawHits(Canvas canvas)
        {
            List<string>  list = _hit_strings;

            if(list.Count == 0)
                return;
            
            canvas.Save();

            // The list is drawn in nominal screen coordinates, independent of map scroll and zoom.
            // Restore then returns the map transform for the passes that follow.
            NominalCanvas(canvas);

            float xoff = Width/2;
            // Row i's baseline sits at 30 + 40i: 30, 70, 110 and so on.
            float yoff = XHitStart;

            for (int i = 0; i < list.Count; ++i) {
                string hit = _hit_strings[i];

                DrawShadow(canvas,hit,xoff,yoff,1,_hit_font);

                if (i == _hit_idx) {
                    // The box spans the text width plus 12 pixels, from 28 pixels above the
                    // baseline to 12 below it, which is the band HitIndex maps back to the row.
                    float zoff = _hit_font.MeasureText(hit) + 12;
                    canvas.DrawRect(xoff-zoff/2,yoff+12-XHitDelta,
                                    xoff+zoff/2,yoff+12,_hit_font);
                }

                yoff += XHitDelta;
            }

            canvas.Restore();
        }

        void CountAirBases()
        {
            // A new array each time, so its length follows the current marker count.
            _marker_count = new int[_scenario.Markers.Count];

            for (int i = 0; i < _scenario.Markers.Count; ++i) {
                Marker marker = _scenario.Markers[i];
                _marker_count[i] = 0;

                if (marker.Type == MarkerType.XAirBaseMarker) {
                    HexCoor hex = marker.Coor;
                    _marker_count[i] = CountAircraft(hex);
                }
            }
        }

        int CountAircraft(HexCoor hex)
        {
            List<Counter>  list = _scenario.Counters(hex);

            int            n = 0;

            for (int i = 0; i < list.Count; ++i) {
                Counter counter = list[i];
                BaseItem item = counter.Base;

                // Only air counters flagged XBased count, and each adds its flight Number.
                if (item.IsAirUnit() && counter.HasFlag(XBased)) {
                    n += ((AirCounter)counter).Number;
                }
            }

            return n;
        }

        //
        // Draw a ring around the largest if selected
        //
        void DrawRanges(Canvas canvas)
        {
            Counter selected = _selected;

            if (selected != null) {
                BaseItem baseitem = selected.Base;

                if (baseitem.IsAirUnit() && _selected.HasFlag(XBased)) {
                    // The half-range ring is centred on the hot hex (_hot) rather than on the
                    // counter's own hex.
                    DrawRange(canvas,(AirCounter)selected,_hot,true);
                }
            }
        }

        int HitIndex(float pixel_x, float pixel_y)
        {
            // Maps the touch to the y used by DrawHits. The index then works out to (yoff - 2) /
            // 40; for example, y 60 gives row 1, whose box spans 42 to 82.
            float yoff = Scale * pixel_y - TopEdge;

            int index = (int)(yoff + XHitDelta - 12 - XHitStart) / XHitDelta;

            // Touches outside the list give -1, so they fall through to the splay and then the
            // base view.
            if (index >= _hits.Count || index < 0)
                return -1;

            return index;
        }

        void DetailHit(Hit hit)
        {
            // Hits that are neither counter nor marker hits are not followed.
            if (hit.IsCounterHit) {
                DetailHit((CounterHit)hit);
            }
            else if (hit.IsMarkerHit) {
                DetailHit((MarkerHit)hit);
            }
        }

        void DetailHit(CounterHit hit)
        {
            HexCoor     hex = hit.Where;

            // Scrolls the map to the hit's hex and makes it the hot hex.
            ScrollTo(hex,true);
            NewHot(hex);
        }

        //
        // This is the "center" of the marker, recentered on the onscreen
        // hex. Unlike a counter, we have no XLoc YLoc notation.
        //
        void DetailHit(MarkerHit hit)
        {
            Marker       marker = hit.Target;

            HexCoor      hex = marker.Coor;

            ScrollTo(hex,true);
            NewHot(hex);
        }

        //
        // Detail text of the selected hit, at its hex
        //
        void DrawHitDetail(Canvas canvas)
        {
            if (_hit_idx != -1) {
                // Shown only while a row is selected, with the detail text placed just below the
                // centre of the hit's hex.
                HexCoor hex = _hits[_hit_idx].Where;
                string  msg = _hits[_hit_idx].Detail;

                float xoff = Xoffset(hex);
                float yoff = Yoffset(hex);

                DrawShadow(canvas,msg,xoff,yoff+6,1,_detail_font);
            }
        }

        //
        // Air operations
        //
        void DrawOperations(Canvas canvas, bool annotate)
        {
            for (int i = 0; i < _scenario.AirOperations.Count; ++i) {
                AirOperation op = _scenario.AirOperations[i];

                // Operations of sides under fog of war are hidden.
                if (!_scenario.IsFOW(op.Side)) {
                    DrawOperation(canvas,op,annotate);
                }
            }
        }

        void DrawOperation(Canvas canvas, AirOperation air_operation, bool annotate)
        {
            if (annotate) {
                // The label sits at the midpoint between the From and To hexes.
                float xoff = (Xoffset(air_operation.From) + Xoffset(air_operation.To)) / 2;
                float yoff = (Yoffset(air_operation.From) + Yoffset(air_operation.To)) / 2;

                OperationAnnotate(canvas,air_operation,xoff,yoff);
                return;
            }

            DrawFlyValue    fly_value = DrawFlyValue.FlyTo;

            float xfrom = Xoffset(air_operation.From);
            float yfrom = Yoffset(air_operation.From);

            float xto = Xoffset(air_operation.To);
            float yto = Yoffset(air_operation.To);

            // The operation line is always drawn trimmed in the FlyTo style.
            DrawFly(canvas,xfrom,yfrom,xto,yto,true,_fly_paint,fly_value);

            //
            // Target hex showing radius of action
            //
            bool radius = air_operation.Operation != XOperStrike &&
                           air_operation.Operation != XOperSEAD;

            // DCA gets an ellipse at the target. The canvas is translated there and rotated so x
            // runs along the flight direction, then x is halved, making the ring half as long
            // along track as across. For example, Radius 2 gives 2 hex heights across and 1 along.
            if (air_operation.Operation == XOperDCA) {
                canvas.Save();

                canvas.Translate(xto,yto);

                float angle = (float)Math.Atan2(yto-yfrom,xto-xfrom);

                canvas.Rotate((float)(180 * angle / Math.PI));
                canvas.Scale(0.5f,1);

                float radius1;
                radius1 = (float)(air_operation.Radius * HexHeight);
                canvas.DrawCircle(0,0,radius1,_stroke_paint);

                canvas.Restore();
            }
            else if (air_operation.Operation == XOperAEW) {

                // AEW uses the first package's flight or, for an uncommitted package, the parent
                // found by the scenario, and draws its full AEW circle at the target. If neither
                // exists, nothing more is drawn for AEW.
                Package       package = air_operation.Packages[0];

                AirCounter    counter = package.Flight;

                //
                // Uncommitted list
                //
                if (counter == null)
                    counter = _scenario.FindParent(air_operation,package);

                if (counter != null) {
                    DrawCircleAirRadar(canvas,counter,xto,yto);
                    return;
                }
            }
            else if (radius) {
                // Operations other than strike and SEAD, DCA and AEW get a plain circle of Radius
                // hex heights around the target.
                float radius1;
                radius1 = (float)(air_operation.Radius * HexHeight);
                canvas.DrawCircle(xto,yto,radius1,_stroke_paint);
            }
        }

        void OperationAnnotate(Canvas canvas, AirOperation air_operation,
                               float xoff, float yoff)
        {
            int i = air_operation.Operation;
            // The operation code indexes AirOperation.Name directly.
            string desc = AirOperation.Name[i];

            _builder.Clear();

            _builder.Append(desc);

            if (air_operation.Takeoff != 0) {
                // Takeoff counts turns, multiplied by TurnDelta; for example, Takeoff 2 with
                // TurnDelta 3 reads " +6 hrs".
                _builder.AppendFormat(" +{0} hrs",
                    air_operation.Takeoff * _scenario.Logic.TurnDelta);
            }

            DrawShadow(canvas,_builder.ToString(),xoff,
                       yoff,1,_order_font);
        }

        //
        // Plot objectives
        //
        void DrawObjectives(Canvas canvas)
        {
            for (int i = 0; i < _scenario.Objectives.Count; ++i) {
                // An exception from one objective is swallowed, so the remaining objectives still
                // draw.
                try{
                    Objective objective = _scenario.Objectives[i];
                    DrawObjective(canvas,objective);
                }
                catch {
                }
            }
        }

        void DrawObjective(Canvas canvas, Objective objective)
        {
            int side = (int)objective.Side;

            // Radius in hexes plus half a hex, scaled by HexHeight; Radius 1 gives 1.5 hex
            // heights.
            float radius = (float)((objective.Radius + 0.5) * HexHeight);

            float xoff = Xoffset(objective.Center);
            float yoff = Yoffset(objective.Center);

            canvas.DrawCircle(xoff,yoff,radius,_objective_paint[side]);
        }

        //
        // Splay -from the hot hex
        //
        void DrawSplay(Canvas canvas)
        {
            canvas.Save();

            // The menu is drawn in screen pixels, so its size does not change with map zoom.
            NominalCanvas(canvas);

            // Centred on the warm hex, converted from map to screen pixels with the same Scale and
            // edge offsets SplayHit uses.
            float xnow = Xoffset(_warm), ynow = Yoffset(_warm);

            //
            // On screen translation
            //
            xnow = Scale * xnow - LeftEdge;
            ynow = Scale * ynow - TopEdge;

            // If the outer edge, 450 pixels above the centre, would leave the top of the screen,
            // the centre moves to a fixed y of 450 so the whole ring fits. SplayHit repeats the
            // same test.
            if (ynow - XSplayHeight - XSplayMargin < 0)
                ynow = 450;

            //
            // The sides of the pie
            //
            int splay = _splay_name.Count;

            // Points are placed at centre minus (cos, sin) times r, so angle π/2 points straight
            // up and the fan is centred there. For example, 4 wedges start at 45 degrees and cover
            // 45 to 135.
            float angle = (float)(Math.PI/2 - XSplayWidth * splay / 2.0f);

            for (int i = 0; i < _splay_name.Count; ++i) {

                // Each wedge draws its title, its outline and its option bands, then angle moves
                // one wedge width.
                DrawSplayName(canvas,_splay_name[i],xnow,ynow,angle);

                DrawSplayBox(canvas,xnow,ynow,angle);
                DrawSplayOptions(canvas,_splay_list[i],xnow,ynow,angle);

                angle += XSplayWidth;
            }

            canvas.Restore();
        }

        //
        // Splay holding
        //
        void DrawSplayName(Canvas canvas, string name, float xoff, float yoff, float angle)
        {
            // Some ad-hoc adjustment
            xoff -= (float)(Math.Cos(angle + XSplayWidth/2) * 460);
            yoff -= (float)(Math.Sin(angle + XSplayWidth/2) * 460);

            // The title sits 460 pixels out along the wedge bisector, just past the 450-pixel
            // outer edge. Rotating by the bisector minus 90 degrees keeps the text tangent to the
            // ring.
            canvas.Save();

            canvas.Rotate((float)(180 * (angle + XSplayWidth/2 - Math.PI/2) / Math.PI),xoff,yoff);

            DrawShadow(canvas,name,xoff,yoff,1,_splay_font0);

            canvas.Restore();
        }

        void DrawSplayBox(Canvas canvas, float xoff, float yoff, float angle)
        {
            _splay_path.Reset();

            float aoff = xoff - (float)(Math.Cos(angle) * XSplayMargin);
            float boff = yoff - (float)(Math.Sin(angle) * XSplayMargin);

            // The outline goes from the inner edge point to the outer edge point on the same ray,
            // along the outer arc, to the inner point on the next ray, and back along the inner
            // arc, closing the wedge.
            _splay_path.MoveTo(aoff,boff);

            aoff = xoff - (float)(Math.Cos(angle) * (XSplayHeight + XSplayMargin));
            boff = yoff - (float)(Math.Sin(angle) * (XSplayHeight + XSplayMargin));

            _splay_path.LineTo(aoff,boff);

            _rect_dest.Set(xoff - (XSplayHeight + XSplayMargin),
                           yoff - (XSplayHeight + XSplayMargin),
                           xoff + (XSplayHeight + XSplayMargin),
                           yoff + (XSplayHeight + XSplayMargin));

            // The +180 is needed because points lie at centre minus the direction vector. 22.5 is
            // XSplayWidth in degrees.
            _splay_path.ArcTo(_rect_dest,(float)(180 * angle / Math.PI + 180),22.5f);

            aoff = xoff - (float)(Math.Cos(angle+XSplayWidth) * XSplayMargin);
            boff = yoff - (float)(Math.Sin(angle+XSplayWidth) * XSplayMargin);

            _splay_path.LineTo(aoff,boff);

            _rect_dest.Set(xoff - XSplayMargin,
                           yoff - XSplayMargin,
                           xoff + XSplayMargin,
                           yoff + XSplayMargin);

            // The inner arc runs backwards (-22.5) from the far ray so the path returns to its
            // starting ray.
            _splay_path.ArcTo(_rect_dest,(float)(180 * (angle + XSplayWidth)/ Math.PI + 180),-22.5f);

            // Filled first, then outlined, so the line stays visible over the translucent fill.
            canvas.DrawPath(_splay_path,_splay_fill);
            canvas.DrawPath(_splay_path,_splay_line);
        }

        void DrawSplayOptions(Canvas canvas, List<Macro> list, float xoff, float yoff, float angle)
        {
            int n = list.Count;

            // The ring depth is split evenly among options, with option 0 outermost. For example,
            // 3 options give a delta of 100, separators at 350, 250 and 150, and labels at 400,
            // 300 and 200.
            float delta = XSplayHeight / n;

            for (int i = 0; i < list.Count; ++i) {
                Macro option = list[i];

                float radius = XSplayHeight + XSplayMargin - (i+1) * delta;

                _rect_dest.Set(xoff - radius,
                               yoff - radius,
                               xoff + radius,
                               yoff + radius);

                canvas.DrawArc(_rect_dest,(float)(180 * angle / Math.PI + 180),22.5f,false,_splay_line);

                // The label radius moves to the middle of the option's band.
                radius = radius + delta / 2;;

                string name = option.Name;

                int index = name.IndexOf(' ');

                // One-word names are centred in the band. Names with a space split at the first
                // space: the first part goes 3 pixels outward and the rest 11 pixels inward.
                if (index == -1) {
                    float xorg = (float)(xoff - Math.Cos(angle + XSplayWidth/2) * radius);
                    float yorg = (float)(yoff - Math.Sin(angle + XSplayWidth/2) * radius);

                    DrawSplayName(canvas,xorg,yorg,angle,name);
                }
                else {
                    radius += 3;

                    float x0 = (float)(xoff - Math.Cos(angle + XSplayWidth/2) * radius);
                    float y0 = (float)(yoff - Math.Sin(angle + XSplayWidth/2) * radius);

                    DrawSplayName(canvas,x0,y0,angle,name.Substring(0,index));

                    radius -= 14;

                    x0 = (float)(xoff - Math.Cos(angle + XSplayWidth/2) * radius);
                    y0 = (float)(yoff - Math.Sin(angle + XSplayWidth/2) * radius);

                    DrawSplayName(canvas,x0,y0,angle,name.Substring(index+1));
                }
            }
        }

        void DrawSplayName(Canvas canvas, float xorg, float yorg, float angle, string name)
        {
            canvas.Save();

            // Rotates about the label point so the text runs tangent to the ring, as the wedge
            // titles do.
            canvas.Rotate((float)(180 * (angle + XSplayWidth/2 - Math.PI/2) / Math.PI),xorg,yorg);

            DrawShadow(canvas,name,xorg,yorg,1,_splay_font1);

            canvas.Restore();
        }

        void MakeSplay(SeaCounter counter, List<Macro> list)
        {
            BaseItem  item = counter.Base;

            Craft    craft = item.Base;

            SeaGroup type = _scenario.Logic.ToSeaGroup(craft.Notation);

            // A notation with no SeaGroup yields no wedges.
            if (type == null)
                return;

            foreach (Macro macro in list) {
                AddSplay(macro,type);
            }
        }

        void AddSplay(Macro macro, SeaGroup group)
        {
            // Macros without orders are skipped. The first order decides the wedge and is cast to
            // SeaMission.
            if (macro.Orders.Count == 0)
                return;

            SeaMission mission = (SeaMission)macro.Orders[0];

            // A linear search keeps wedge order equal to the first occurrence of each operation
            // code.
            for (int i = 0; i < _splay_code.Count; ++i) {
                string op = _splay_code[i];

                if (op == mission.Operations) {
                    _splay_list[i].Add(macro);
                    return;
                }
            }

            SeaOperations ops = group.ToOperations(mission.Operations);

            //
            // Not currently valid for this unit
            //
            if (ops == null)
                return;

            _splay_code.Add(mission.Operations);
            _splay_name.Add(ops.Name);

            List<Macro> list = new List<Macro>();

            list.Add(macro);
            _splay_list.Add(list);
        }
 
        void MakeSplay(AirCounter counter, List<Macro> list)
        {
            BaseItem  item = counter.Base;

            Craft     craft = item.Base;

            foreach (Macro macro in list) {
                AddSplay(macro);
            }
        }

        void AddSplay(Macro macro)
        {
            if (macro.Orders.Count == 0)
                return;

            AirMission mission = (AirMission)macro.Orders[0];

            for (int i = 0; i < _splay_code.Count; ++i) {
                string op = _splay_code[i];

                // Groups air macros by the first order's Tasking, with the same first-occurrence
                // ordering as the sea version.
                if (op == mission.Tasking) {
                    _splay_list[i].Add(macro);
                    return;
                }
            }

            AirTasking ops = _scenario.Logic.ToAirTasking(mission.Tasking);

            //
            // Not currently valid for this unit
            //
            if (ops == null)
                return;

            _splay_code.Add(mission.Tasking);
            _splay_name.Add(ops.Name);

            List<Macro> list = new List<Macro>();

            list.Add(macro);
            _splay_list.Add(list);
        
        }

        void ClearSplay()
        {
            // Fresh lists replace the old ones instead of being cleared in place.
            _splay_code = new List<string>();
            _splay_name = new List<string>();
            _splay_list = new List<List<Macro>>();
        }

        bool SplayHit(float x, float y, bool invoke)
        {
            // Repeats DrawSplay's geometry in reverse to find the wedge and option under the
            // touch.
            float yoff = Scale * y - TopEdge;
            float xoff = Scale * x - LeftEdge;

            int n = _splay_list.Count;

            // With no menu it returns false, so the touch goes on to the base view.
            if (n == 0)
                return false;

            double x0 = Xoffset(_warm);
            double y0 = Yoffset(_warm);

            x0 = Scale * x0 - LeftEdge;
            y0 = Scale * y0 - TopEdge;

            if (y0 - XSplayHeight - XSplayMargin < 0)
                y0 = 450;

            double r = Math.Sqrt((xoff - x0) * (xoff - x0) + (yoff - y0) * (yoff - y0));

            // A touch off the ring still returns true, so while a menu is open every touch is
            // consumed. OnSingleUp then clears the menu, so a miss dismisses it.
            if (r < XSplayMargin || r > (XSplayHeight + XSplayMargin))
                return true;

            double t = Math.Atan2(yoff - y0, xoff - x0);

            // Atan2 of touch minus centre points opposite to the drawing vector. Adding π maps it
            // into the drawing convention, in the range (0, 2π].
            t = t + Math.PI;

            double t0 = Math.PI/2 - XSplayWidth * n / 2.0f;
            // t0 goes negative only with more than eight wedges. It is wrapped into range, and
            // touch angles below t0 are raised by a full turn.
            if (t0 < 0)
                t0 += 2.0 * Math.PI;

            double t1 = t0 + n * XSplayWidth;

            if (t < t0)
                t += 2.0 * Math.PI;

            if (t < t0 || t > t1)
                return true;

            // The wedge index is the floor of the angle past t0 divided by the wedge width.
            int m = (int)((t - t0) / XSplayWidth);

            if (m >= n)
                return true;

            List<Macro> list = _splay_list[m];

            if (list.Count == 0)
                return true;

            double delta = XSplayHeight / list.Count;

            // Maps the band back to an option index with option 0 outermost. For example, with 3
            // options, r 420 gives floor(270/100) = 2, which is option 0.
            int option = list.Count - (int)((r-XSplayMargin)/delta) - 1;

            if (option >= list.Count)
                return true;

            // A touch down passes invoke=false and only tests; only the up event fires OnInvoke.
            if (invoke && OnInvoke != null) {

                Macro choice = list[option];

                OnInvoke(_splay_counter,choice);
            }

            return true;
        }

        //
        // Redraw
        //
        protected override void Redraw(Canvas canvas)
        {
            // The base view draws the chart first, and everything after this is layered over it in
            // call order.
            base.Redraw(canvas);

            DrawMarkers(canvas);
            DrawMines(canvas);
            // Counters go before anything that reads counter positions, because drawing them
            // refreshes XLoc/YLoc.
            DrawCounters(canvas);

            //
            // Make sea above orders
            //
            DrawRanges(canvas);
            DrawShots(canvas);
            DrawRadar(canvas);

            //
            // Trimmed, punctuated
            //
            DrawOrders(canvas,true,false);
            // Sea and air lines are drawn before any annotation, so labels stay readable above
            // every line.
            DrawOrders(canvas,false,false);

            //
            // Annotations
            //
            DrawOrders(canvas,true,true);
            DrawOrders(canvas,false,true);

            DrawOperations(canvas,false);
            // Operation lines first, then their labels.
            DrawOperations(canvas,true);

            DrawHits(canvas);
            DrawHitDetail(canvas);
            DrawObjectives(canvas);

            // The splay is drawn last, on top of everything.
            DrawSplay(canvas);
        }

        //
        // The hit list and the splay take events first; the remainder
        // is processed in the base.
        //
        protected override void OnSingleDown(float pixel_x, float pixel_y)
        {
            // The hit list takes priority, then the splay (test only, nothing invoked), then the
            // base view.
            _hit_idx = HitIndex(pixel_x,pixel_y);

            if (_hit_idx != -1) {
                DetailHit(_hits[_hit_idx]);
            }
            else if (!SplayHit(pixel_x,pixel_y,false)) {
                base.OnSingleDown(pixel_x,pixel_y);
            }
        }

        protected override void OnSingleUp(float pixel_x, float pixel_y)
        {
            _hit_idx = HitIndex(pixel_x,pixel_y);

            // The row is recomputed on release, and the splay is invoked only when no hit row was
            // touched. The menu is cleared after every release, so it lasts for a single press.
            if (_hit_idx == -1 && !SplayHit(pixel_x,pixel_y,true)) {
                base.OnSingleUp(pixel_x,pixel_y);
            }

            ClearSplay();
        }

        //
        // Images are loaded from the Android drawable resources.
        //
        static Bitmap                   _counters,
                                        _mines,
                                        _markers,
                                        _airbases,
                                        _ports,
                                        _missiles,
                                        _sunk;
    }
}
