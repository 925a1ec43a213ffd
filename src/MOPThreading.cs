/*
 * Thread-mills holes. It gathers hole centres from the selected points, circles and other shapes,
 * builds one helical polyline per distinct effective hole diameter, and replays that helix at
 * every centre for display, cut-width surfaces and G-code output. _GenerateToolpathsWorker checks
 * the settings, fills the cached point list and spiral dictionary, and records only rapid moves.
 * Paint, GetOutlines, GetCutWidths and PostProcess rebuild the same caches when they are null, and
 * Update clears them. When HoleDiameter is auto, EvaluateAutoCBValue sets a flag so that
 * GetPointList records a per-centre diameter taken from the geometry. The point list must be
 * filled before the spirals are built.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using CamBam;
using CamBam.CAM;
using CamBam.CAD;
using CamBam.Values;
using CamBam.Geom;
using CamBam.Library;
using CamBam.UI;
using CamBam.Util;

namespace ThreadingMOP
{
	/// <summary>
	/// Thread-milling operation whose helices are generated around the origin and translated to
	/// each hole centre whenever they are drawn or output.
	/// </summary>
	[Serializable]
	public class MOPThreading : MOPFromGeometry, IIcon
	{
		#region Parameters
		[Category("Cutting Depth")]
		[Description("Final depth of the machining operation.")]
		[DefaultValue(typeof(CBValue<double>), "Default")]
		[CBKeyValue()]
		[DisplayName("Target Depth")]
		public CBValue<double> TargetDepth
		{
			get { return _TargetDepth; }
			set { _TargetDepth = value; }
		}
		/// <summary>
		/// Lets serializers and the property grid skip the value while it still holds its default.
		/// </summary>
		public bool ShouldSerializeTargetDepth()
		{
			return this.TargetDepth.ShouldSerialize;
		}
		protected CBValue<double> _TargetDepth;

		/// <summary>
		/// Although the description mentions spiral drilling, here this is the helix drop per full
		/// turn. When it is auto or 0, _GenerateSpiral derives the drop from the feedrates. Its
		/// absolute half also sets the lead-in and lead-out drops, and GetZStart keeps 1.5 times it
		/// clear of the target depth.
		/// </summary>
		[Category("Cutting Depth")]
		[Description("Used for spiral drilling only. " + 
				"Depth increment of each spiral cut.")]
		[DefaultValue(typeof(CBValue<double>), "Default")]
		[CBKeyValue()]
		[DisplayName("Depth Increment")]
		public CBValue<double> DepthIncrement
		{
			get { return _DepthIncrement; }
			set { _DepthIncrement = value; }
		}
		public bool ShouldSerializeDepthIncrement()
		{
			return this.DepthIncrement.ShouldSerialize;
		}
		protected CBValue<double> _DepthIncrement;

		/// <summary>
		/// When auto, each hole takes its diameter from its own geometry (see GetPointList).
		/// Otherwise this single value, minus twice the signed roughing clearance, is used for
		/// every hole.
		/// </summary>
		[Category("Threading")]
		[Description("The diameter of the hole required.  If 0, then uses tooldiameter.")]
		[DefaultValue(typeof(CBValue<double>), "Default")]
		[CBKeyValue()]
		[DisplayName("Hole Diameter")]
		public CBValue<double> HoleDiameter
		{
			get { return _HoleDiameter; }
			set { _HoleDiameter = value; }
		}
		public bool ShouldSerializeHoleDiameter()
		{
			return this.HoleDiameter.ShouldSerialize;
		}
		protected CBValue<double> _HoleDiameter;

		/// <summary>
		/// Chooses the sign of the roughing clearance, whether the tool diameter is subtracted from
		/// or added to the helix diameter, the lead-in and lead-out offsets, and a flip of the path
		/// direction.
		/// </summary>
		[Category("Threading")]
		[Description("Whether to cut an Inside/Internal or Outside/External thread.")]
		[DefaultValue(typeof(CBValue<InsideOutsideOptions>), "Default")]
		[CBKeyValue()]
		[DisplayName("Inside / Outside")]
		public CBValue<InsideOutsideOptions> InsideOutside
		{
			get { return _InsideOutside; }
			set { _InsideOutside = value; }
		}
		public bool ShouldSerializeInsideOutside()
		{
			return this.InsideOutside.ShouldSerialize;
		}
		protected CBValue<InsideOutsideOptions> _InsideOutside;

		/// <summary>
		/// Left hand flips the sign of the per-arc angle step and of the lead-in and lead-out arc
		/// bulges.
		/// </summary>
		[Category("Threading")]
		[Description("Left hand or right hand thread.  Right hand is most common.")]
		[DefaultValue(typeof(CBValue<ThreadHandednessOptions>), "Default")]
		[DisplayName("Thread Handedness")]
		public CBValue<ThreadHandednessOptions> ThreadHandedness
		{
			get { return _ThreadHandedness; }
			set { _ThreadHandedness = value; }
		}
		public bool ShouldSerializeThreadHandedness()
		{
			return this.ThreadHandedness.ShouldSerialize;
		}
		protected CBValue<ThreadHandednessOptions> _ThreadHandedness;
		
		/// <summary>
		/// Read together with SpindleDirection in _GenerateSpiral to decide whether the finished
		/// helix is reversed.
		/// </summary>
		[Category("Options")]
		[Description("Controls the direction the cutter moves around the toolpath.\r\n" + 
					 "Conventional or Climb milling supported.")]
		[DefaultValue(typeof(CBValue<MillingDirectionOptions>), "Default")]
		[DisplayName("Milling Direction")]
		public CBValue<MillingDirectionOptions> MillingDirection
		{
			get { return _MillingDirection; }
			set { _MillingDirection = value; }
		}
		public bool ShouldSerializeMillingDirection()
		{
			return this.MillingDirection.ShouldSerialize;
		}
		protected CBValue<MillingDirectionOptions> _MillingDirection;

		/// <summary>
		/// A non-zero value starts the helix that far below the stock surface instead of at it.
		/// When auto, the value is read from the tool library.
		/// </summary>
		[Category("Tool")]
		[Description("The length of the cutting flutes.  Used for multi tip thread mills.")]
		[DefaultValue(typeof(CBValue<double>), "Default")]
		[CBKeyValue()]
		[DisplayName("Tool Flute Length")]
		public CBValue<double> ToolFluteLength
		{
			get { return _ToolFluteLength; }
			set { _ToolFluteLength = value; }
		}
		public bool ShouldSerializeToolFluteLength()
		{
			return this.ToolFluteLength.ShouldSerialize;
		}
		protected CBValue<double> _ToolFluteLength;

		// internal data
		[System.Xml.Serialization.XmlIgnore]
		private Dictionary<double, Polyline> _SpiralPolylines;

		/// <summary>
		/// Effective diameter for each hole centre, filled only while auto_hole_diameter is set.
		/// Keys are exact Point3F values and must match the entries of _points.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		private Dictionary<Point3F, double> _HoleDiameters;
		/// <summary>
		/// Set by EvaluateAutoCBValue when HoleDiameter evaluates as auto, and cleared by Update.
		/// </summary>
		private bool auto_hole_diameter = false;
		/// <summary>
		/// These two flags limit each spiral warning to one log message per toolpath generation,
		/// even when many diameters fail.
		/// </summary>
		private bool done_spiral_warning = false;
		private bool done_spiral_warning2 = false;

		/// <summary>
		/// Primitive ids already reported as not found. Update does not clear it, so each id is
		/// logged only once for the life of the object.
		/// </summary>
		protected Dictionary<int, object> _MissingID;
		#endregion

		#region Constructors
		public MOPThreading() : base()
		{ }
		public MOPThreading(CADFile CADFile, ICollection<Entity> plist) : base(CADFile, plist)
		{ }
		/// <summary>
		/// Copies only the seven threading settings. The caches start empty, so the clone rebuilds
		/// its points and spirals on first use.
		/// </summary>
		public MOPThreading(MOPThreading src) : base(src)
		{
			this.TargetDepth = src.TargetDepth;
			this.DepthIncrement = src.DepthIncrement;
			this.HoleDiameter = src.HoleDiameter;
			this.InsideOutside = src.InsideOutside;
			this.ThreadHandedness = src.ThreadHandedness;
			this.MillingDirection = src.MillingDirection;
			this.ToolFluteLength = src.ToolFluteLength;
		}
		#endregion

		#region Properties
		public override MachineOp Clone()
		{
			return new MOPThreading(this);
		}	

		[System.Xml.Serialization.XmlIgnore]
		[Browsable(false)]
		public override string MOPTypeName
		{
			get {
				return "Thread";
			}
		}

		/// <summary>
		/// Reports a rebuild until both the point list and the spiral dictionary are cached. A null
		/// from _GenerateSpirals therefore keeps this true.
		/// </summary>
		public override bool NeedsRebuild
		{
			get {
				if (_points == null) {
					return true;
				}
				if (_SpiralPolylines == null) {
					return true;
				}

			    return false;
			}
		}
		#endregion

		#region GenerateToolpaths

		/// <summary>
		/// The steps run in order: reset the warning flags, refresh extrema, validate depth, cache
		/// the points, check the hole size, build the spirals, then add the rapids. The helix
		/// itself is not added to Toolpaths2; it is drawn by Paint and written by PostProcess.
		/// </summary>
		protected override void _GenerateToolpathsWorker()
		{
			try
			{
				done_spiral_warning = false;
				done_spiral_warning2 = false;
				this.UpdateGeometryExtrema(this._CADFile);
				this._CADFile.MachiningOptions.UpdateGeometryExtrema(this._CADFile);

				// Depths are Z values, so a target above the stock surface would mean cutting
				// upward.
				if (this.TargetDepth.Cached > this.StockSurface.Cached) {
					throw new Exception(
						string.Format(TextTranslation.Resource(
							"ERR_TARGET_DEPTH_ABOVE_STOCKSURFACE"), Name));
				}
				
				if (_points == null) {
					_points = GetPointList();
				}

				if ((_points == null) || (_points.Count == 0)) {
					throw new Exception(
						string.Format(TextTranslation.Resource(
							"ERR_NO_DRILL_POINTS"), Name));
				}

				// Only a manual inside diameter can be checked here. For example, a hole of 10
				// with clearance 0.2 gives 9.6, which passes for a 6 tool but fails for a 9.6
				// tool. Auto diameters are checked per hole in _GenerateSpiral.
				if (this.InsideOutside.Cached == InsideOutsideOptions.Inside
				 && !this.auto_hole_diameter
				 && (this.HoleDiameter.Cached - this._GetRoughingClearance() * 2) <= this.ToolDiameter.Cached) {
					throw new Exception(
						string.Format(TextTranslation.Resource(
							"ERR_SPIRAL_HOLE_TOO_SMALL"), this.Name));
				}

				// A null result means at least one hole diameter could not produce a helix, so the
				// whole operation fails rather than skipping that hole.
				this._SpiralPolylines = this._GenerateSpirals();

				if (this._SpiralPolylines == null) {

					throw new Exception(
						string.Format(TextTranslation.Resource(
							"ERR_SPIRAL_HOLE_TOO_SMALL"), this.Name));
				}
				
				Toolpaths2 = new ToolpathSequence(this);
				
				Point3F last = Point3F.Undefined;
				
				// For each point this adds a vertical rapid between the target depth and the
				// clearance plane. From the second point on, it also adds a link at clearance
				// height from the previous point.
				foreach (Point3F pt in _points) {
				
					// Rapid down and up
					Polyline pl = new Polyline();
					Point3F ptt = pt;
					ptt.Z = this.TargetDepth.Cached;
					pl.Add(ptt);
					ptt.Z = this.ClearancePlane.Cached;
					pl.Add(ptt);
					Toolpaths2.Rapids.Add(pl);

					if (!last.IsUndefined) {
						pl = new Polyline();
						pl.Add(last);
						pl.Add(ptt);
						Toolpaths2.Rapids.Add(pl);
					}
					last = ptt;
				}				
				
				// Only the NotCached status is promoted, so a status set elsewhere during
				// generation is left as it is.
				if (MachineOpStatus == MachineOpStatus.NotCached) {
					MachineOpStatus = 
						MachineOpStatus.CalculationOK;
				}		
			}
			catch (Exception exc) {
				// Any failure above, including the thrown validation errors, ends here.
				// _GenerateToolpathsFinal still runs in the finally block.
				MachineOpStatus = MachineOpStatus.CalculationError;
				ThisApplication.HandleException(exc);
			}
			finally {
				_GenerateToolpathsFinal();
			}
		}

		/// <summary>
		/// The result is the signed clearance applied to each side of the hole. With clearance 0.1
		/// and a 10 diameter, inside gives 10 − 0.2 = 9.8, while outside negates it and gives 10.2.
		/// </summary>
		private double _GetRoughingClearance()
		{
			double clearance = this.RoughingClearance.Cached;
			if (this.InsideOutside.Cached == InsideOutsideOptions.Outside) {
				clearance = -clearance;
			}
			return clearance;
		}
		
		/// <summary>
		/// Generate the spiral into _SpiralPolylines
		/// </summary>
		private Dictionary<double, Polyline> _GenerateSpirals()
		{
			// Keys are effective diameters as exact doubles, so holes of equal size share one
			// polyline. Any missing, zero or unbuildable diameter makes the whole result null.
			Dictionary<double, Polyline> spirals = 
				new Dictionary<double, Polyline>();
			
			if (this.auto_hole_diameter) {
				
				// hole diam specified by geometry - match against _points
				foreach (Point3F pt in _points) {
					// Only circles and other shapes record a diameter, so a centre that came from
					// a PointList has no entry here and makes this return null.
					if (!this._HoleDiameters.ContainsKey(pt)) {
						return null;
					}
					double holediam = this._HoleDiameters[pt];
					
					if (holediam == 0) {
						return null;
					}
					if (!spirals.ContainsKey(holediam)) {
						Polyline spiral = 
							this._GenerateSpiral(holediam);
						if (spiral == null) {
							return null;
						}
						spirals.Add(holediam, spiral);
					}
				}
			
			} else {
				// This uses the same expression that _PaintHole, _PostProcessHole and GetCutWidths
				// use to look up the key, so the values match exactly.
				double holediam = this.HoleDiameter.Cached - this._GetRoughingClearance() * 2;

				if (holediam == 0) {
					return null;
				}
				if (!spirals.ContainsKey(holediam)) {
					Polyline spiral = 
						this._GenerateSpiral(holediam);
					if (spiral == null) {
						return null;
					}
					spirals.Add(holediam, spiral);
				}
			}
			
			return spirals;
		}

		/// <summary>
		/// Example: stock 0, flute length 8, target −20 and increment 1.5 give max(−8, −20 + 2.25)
		/// = −8. With a flute length of 0 the helix starts at stock 0.
		/// </summary>
		private double GetZStart()
		{
			// If Tool FluteLength != 0, then use it instead.
			double zstart = StockSurface.Cached;
			double tool_flute_len = Math.Abs(this.ToolFluteLength.Cached);
			if (tool_flute_len == 0) {
				return zstart;
			}
			return Math.Max(zstart - tool_flute_len, 
				TargetDepth.Cached + Math.Abs(DepthIncrement.Cached) * 1.5);
		}
		
		private Polyline _GenerateSpiral(double hole_diameter)
		{
			// The number of arcs per turn. Each step sweeps 360 / 3 = 120 degrees.
			const double arcs_per_turn = 3.0;
			// This becomes the Z drop per full turn. It is taken from DepthIncrement, or computed
			// from the feedrates when that is auto or 0.
			double dist_inc = 0;
			double tolerance = CamBamConfig.Defaults.GeneralTolerance;

			bool do_reverse = false;
			bool left_hand = (this.ThreadHandedness.Cached == ThreadHandednessOptions.LeftHand);
			// Climb milling with a counter-clockwise spindle, or conventional milling
			// with a clockwise spindle, reverses the path. An outside thread flips the choice
			// again, because the cutter then sits on the other side of the wall.
			if ((this.MillingDirection.Cached == MillingDirectionOptions.Climb
			  && this.SpindleDirection.Cached == SpindleDirectionOptions.CCW)
			 || (this.MillingDirection.Cached == MillingDirectionOptions.Conventional
			  && this.SpindleDirection.Cached == SpindleDirectionOptions.CW)) {
				do_reverse = true;
			} 
			if (this.InsideOutside.Cached == InsideOutsideOptions.Outside) {
				do_reverse = !do_reverse;
			}

			if (hole_diameter == 0) {
				return null;
			}

			// An inside helix cannot be cut when the tool is as wide as the effective hole. The
			// warning is logged once per generation, and null makes the whole operation fail.
			if (this.ToolDiameter.Cached >= hole_diameter
			    && this.InsideOutside.Cached == InsideOutsideOptions.Inside)
			{
				if (!done_spiral_warning) {
					ThisApplication.AddLogMessage(TextTranslation.Resource(
						"WARN_DRILL_TOOL_TOO_LARGE"), Name);
					done_spiral_warning = true;
				}
				return null;
			}

			// This is the diameter of the tool-centre circle. For example, an effective inside
			// hole of 9.6 with a 6 tool gives 3.6, a radius of 1.8. An outside boss of 10.2 gives
			// 16.2.
			double spiral_dist = hole_diameter;

			if (this.InsideOutside.Cached == InsideOutsideOptions.Inside) {
				spiral_dist -= this.ToolDiameter.Cached; 
			} else {
				spiral_dist += this.ToolDiameter.Cached; 
			}

			dist_inc = this.DepthIncrement.Cached;
			// The auto drop per turn is plunge feed × circumference ÷ cut feed. With plunge 100,
			// cut 400 and diameter 3.6, that is 100 × π × 3.6 / 400 ≈ 2.83. With a zero cut feed
			// the value stays as evaluated and may fail the next check.
			if (this.DepthIncrement.IsAuto || (dist_inc == 0.0)) {
				if (this.CutFeedrate.Cached != 0) {
					dist_inc = 
						this.PlungeFeedrate.Cached * Math.PI * spiral_dist / this.CutFeedrate.Cached;
				}
			}
			
			if (dist_inc <= 0) {
				if (!done_spiral_warning2) {
					ThisApplication.AddLogMessage(TextTranslation.Resource(
						"WARN_DRILL_INVALID_DEPTHINCREMENT"), Name);
					done_spiral_warning2 = true;
				}
				return null;
			}

			double x = 0, y = 0, z = 0;
			double angle = 0;
			// One third of a turn per arc. The sign is negative for right hand and positive for
			// left hand.
			double ang_inc = (-Math.PI * 2.0) / arcs_per_turn;
			if (left_hand) {
				ang_inc = -ang_inc;
			}

			// Z drop per 120° arc. For example, 2.83 / 3 ≈ 0.94.
			double dist_per_arc_angle = dist_inc / arcs_per_turn;
			
			// We'll be spiralling down to the target z
			double zstart = GetZStart();
			// The helix is built with Z relative to zstart, beginning at 0. Adding half the
			// increment stops the helix that much above the target, so the lead-out drop reaches
			// the target exactly. For example, zstart 0, target −10 and increment 2 end the helix
			// at −9 and the lead-out at −10.
			double dist = TargetDepth.Cached - zstart;

			// remove hinge..
			dist += Math.Abs(DepthIncrement.Cached) / 2;
			
			// A non-negative distance means the start is already at or below the stop height, so
			// no helix is built.
			if (dist > 0)
			{
				// We only drill down.
				return null;
			}
			Polyline polyline = new Polyline();
			double dir = 1.0;
			
			// Each pass adds a point on the circle at the current angle. Its bulge is tan(step /
			// 4), about ±0.577 for a 120° arc, and then Z drops by one arc's share.
			while (z > dist) {

				x = spiral_dist / 2 * Math.Cos(dir * angle);
				y = spiral_dist / 2 * Math.Sin(dir * angle);

				polyline.Add(x, y, z, 
					Math.Tan(dir * ang_inc / 4), tolerance);

				// The next full arc would overshoot, so the remaining drop is converted into a
				// partial angle. For example, 0.5 left with 0.94 per arc gives 0.53 of 120°, about
				// 64°.
				if ((z - dist_per_arc_angle) <= dist) {
					
					// On our last segment, and we'd go past the end.
					// Calculate the angle of the remaining part.

					double z_diff = z - dist;
					// Guards the division below. A positive dist_inc already makes this non-zero.
					if (dist_per_arc_angle == 0) {
						break;
					}
					double angle_from_zdiff = z_diff / dist_per_arc_angle * ang_inc;

					x = spiral_dist / 2 * Math.Cos(dir * angle);
					y = spiral_dist / 2 * Math.Sin(dir * angle);
			
					angle += angle_from_zdiff;

					polyline.Add(x, y, z, 
						Math.Tan(dir * angle_from_zdiff / 4), tolerance);
					break;
				}
				
				z -= dist_per_arc_angle;
				angle += ang_inc;
			}

			// The closing point is placed exactly at the stop height, at the angle the loop ended
			// on.
			z = dist;
			x = spiral_dist / 2 * Math.Cos(dir * angle);
			y = spiral_dist / 2 * Math.Sin(dir * angle);

			polyline.Add(x, y, z, Math.Tan(dir * ang_inc / 4), tolerance);

			// Append on the segments that exactly meet the hole:
			//   - the arc of the thread from wherever we've ended 
			//     all the way round to the start
			//   - the sideways move across to the outside of the hole
			//   - a plunge down by dist_inc / 2 to enable us to clear
			//     the corner.
			//   - perpendicular move in to a start position we can then
			//     helix up from.

			if (polyline.Points.Count > 0)
			{
				// v runs from the last helix point towards the axis. The exit point is offset
				// along it by the radius for inside holes (ending at the centre) or by half the
				// tool diameter outward for outside threads.
				Point3F p1 = polyline.Points[polyline.Points.Count - 1].Point;
				Point3F p2 = new Point3F(0, 0, z);
				Vector2F v = new Vector2F((Point2F)p1, (Point2F)p2).Unit();

				double distoffset = 0;
				if (distoffset == 0) {
					if (InsideOutside.Cached == InsideOutsideOptions.Inside) {
						distoffset = spiral_dist / 2;
					}
					else {
						distoffset = - this.ToolDiameter.Cached / 2;
					}
				}

				// Only the Z of p2 still refers to the helix end. X and Y are replaced by the
				// offset exit position.
				p2.X = p1.X + distoffset * v.X; 
				p2.Y = p1.Y + distoffset * v.Y; 

				// The arc bulge used for both the exit and the entry has magnitude 1. Its sign is
				// negated once for inside holes and once more for left hand.
				double ip_bulge = 1;
				if (InsideOutside.Cached == InsideOutsideOptions.Inside) {
					ip_bulge = -ip_bulge;
				}
				if (left_hand) {
					ip_bulge = -ip_bulge;
				}
				polyline.Add(new Point3F(p1.X, p1.Y, z), ip_bulge);
				// The exit drops half an increment below the helix end, which lands on TargetDepth
				// after translation by GetZStart.
				polyline.Add(new Point3F(p2.X, p2.Y, z - Math.Abs(DepthIncrement.Cached)/2));
				p2 = polyline.Points[0].Point;
				// The entry mirrors the exit. It starts half an increment above the first helix
				// point, offset inward to the centre for inside holes or outward by the tool
				// radius for outside threads.
				p1 = new Point3F(0, 0, p2.Z + Math.Abs(DepthIncrement.Cached) / 2);
				v = new Vector2F((Point2F)p1, (Point2F)p2).Unit();
				
				p1.X = p2.X - distoffset * v.X;
				p1.Y = p2.Y - distoffset * v.Y;
				
				polyline.InsertSegmentBefore(0,
					new PolylineItem(p1, ip_bulge));
			}

			// The reversed path is the same geometry traversed from its bottom end upward, which
			// reverses the direction the cutter travels around the wall.
			if (do_reverse) {
				polyline.Reverse();
			}
			return polyline;
		}

		/// <summary>
		/// Returns the point list for all circles and points found in the 
		/// primitive_ids list
		/// </summary>
		public Point3FArray GetPointList()
		{
			// A null transform means only the entity and operation transforms are applied.
			return GetPointList(null);
		}
		
		/// <summary>
		/// Returns the point list for all circles and points found in the 
		/// primitive_ids list
		/// </summary>
		public Point3FArray GetPointList(Matrix4x4F xform)
		{
			// The cached OptimisationMode and Transform values are read below, so they are
			// evaluated first if unset.
			if (!OptimisationMode.IsCacheSet) {
				EvaluateCBValue("OptimisationMode");
			}
			if (!Transform.IsCacheSet) {
				EvaluateCBValue("Transform");
			}
			bool optimise = true;
			if (OptimisationMode.Cached 
				== OptimisationModeOptions.Off)
			{
				optimise = false;
			}
			Point3FArray pts = new Point3FArray();
			// The dictionary is recreated only in auto mode. In manual mode it keeps whatever it
			// held before.
			if (auto_hole_diameter) {
				_HoleDiameters = 
					new Dictionary<Point3F, double>();
			}
			
			foreach (int id in PrimitiveIds)
			{
				// Entities are resolved through the active view's CAD file, not this operation's
				// _CADFile.
				Entity ent = CamBamUI.MainUI.ActiveView.CADFile.
					FindPrimitive(id);

				// An id that cannot be found is logged once and contributes no point.
				if (ent == null) {
					
					if (_MissingID == null) {
						_MissingID = 
							new Dictionary<int, object>();
					}
					
					if (!_MissingID.ContainsKey(id)) {
						
						_MissingID.Add(id, null);
						
						// couldn't find it!
						ThisApplication.AddLogMessage(
							2, 
							TextTranslation.Resource(
							"ERR_OBJECT_NOT_FOUND_IN"), 
							id, this.Name);
						
						continue; 
					}
				}
				else {

					// The entity transform is combined with the optional nesting transform and
					// then the operation's own transform. The entity is cloned before
					// transforming, so the drawing object itself is left untouched.
					Matrix4x4F mx = ent.Transform;

					if (xform != null) {
						mx *= xform;
					}
					if (this.Transform.Cached != null) {
						mx *= Transform.Cached;
					}

					if (!mx.IsIdentity()) {
						ent = ent.Clone();
						if (ent.ApplyTransformation(mx)) {
							ent.Transform = Matrix4x4F.Identity;
						}
					}
					
					// Point lists add every point but no diameter.
					if ((ent is PointList)) {
						
						foreach (Point3F p in 
							((PointList)ent).Points)
						{
							pts.Add(p); 
						}
					}
					else if ((ent is Circle))
					{
						Point3F center = ((Circle)ent).Center;
						pts.Add(center);

						// When several circles share a centre, the largest effective diameter
						// wins. For example, concentric circles of 8 and 10 with clearance 0.1
						// keep 9.8.
						if (this.auto_hole_diameter) {
							// auto-calc hole diameter
							double diameter = ((Circle)ent).Diameter - 
									this._GetRoughingClearance() * 2;
							
							if (this._HoleDiameters.ContainsKey(center)) {
								if (_HoleDiameters[center] < diameter) {
									_HoleDiameters[center] = diameter;
								}
							}
							else {
								_HoleDiameters.Add(center, diameter);
							}
						}
					}
					else
					{
						// Any other shape uses the centre of its extents, with Z forced to 0. Its
						// diameter is the mean of width and height: a 10 × 12 rectangle with no
						// clearance gives 11.
						Point3F min, max;
						min = Point3F.Undefined;
						max = Point3F.Undefined;
						ent.GetExtrema(ref min, ref max);						
						Point3F pt = 
							new Point3F(
							(min.X + max.X) / 2,
							(min.Y + max.Y) / 2, 0);
						
						pts.Add(pt);
						if (this.auto_hole_diameter) {
							// auto-calc hole diameter
							double diameter = ((max.X - min.X) + (max.Y - min.Y)) / 2 - 
									this._GetRoughingClearance() * 2;
							
							if (this._HoleDiameters.ContainsKey(pt)) {
								if (_HoleDiameters[pt] < diameter) {
									_HoleDiameters[pt] = diameter;
								}
							}
							else {
								_HoleDiameters.Add(pt, diameter);
							}
						}
						
					}
				}
			}
			
			if (pts.Count == 0) {
				return null;
			}
			
			if (optimise)
			{
				// This orders the holes by nearest neighbour from StartPoint. With optimisation
				// off, they stay in primitive order.
				pts.SortByNextNearest(this.StartPoint.Cached);
			}
			
			return pts;
		}
		#endregion GenerateToolpaths


		/// <summary>
		/// Drops all cached points, diameters, spirals and cut widths and re-arms the one-time warnings. The
		/// automatic diameter flag is set again when HoleDiameter is next evaluated as auto.
		/// </summary>
		public override void Update()
		{
			// _MissingID and the shared unit circle are kept, so missing ids are not reported
			// again.
			this._SpiralPolylines = null;
			this._HoleDiameters = null;
			_points = null;
			_CutWidths = null;
			this.auto_hole_diameter = false;
			this.done_spiral_warning = false;
			this.done_spiral_warning2 = false;
			
			base.Update();
		}

		/// <summary>
		/// Evaluate the dependencies for a toolpath check.
		/// </summary>
		protected void _EvaluateDependencies()
		{
			// Evaluate the values we're dependant on
			// so that when they change, the view is invalidated.
			if (!this.HoleDiameter.IsCacheSet) {
				EvaluateCBValue("HoleDiameter");
			}
			if (!this.ToolDiameter.IsCacheSet) {
				EvaluateCBValue("ToolDiameter");
			}
			if (!this.DepthIncrement.IsCacheSet) {
				EvaluateCBValue("DepthIncrement");
			}
			if (!this.MillingDirection.IsCacheSet) {
				EvaluateCBValue("MillingDirection");
			}
			if (!this.SpindleDirection.IsCacheSet) {
				EvaluateCBValue("SpindleDirection");
			}
			if (!this.ThreadHandedness.IsCacheSet) {
				EvaluateCBValue("ThreadHandedness");
			}
			if (!this.ToolFluteLength.IsCacheSet) {
				EvaluateCBValue("ToolFluteLength");
			}
		}

		/// <summary>
		/// Paint a 3D version of the drill cycle
		/// onto the openGL canvas.
		/// </summary>
		public override void Paint(
			ICADView iv, Display3D d3d, Color arccolor, Color linecolor, 
			bool selected)
		{
			// set the CADFile incase anything wants it
			// and incase the MOP is asleep.
			this._CADFile = iv.CADFile;
			
			// Set line width..
			d3d.LineWidth = selected ? 2 : 1;

			// Do this for all modes..
			_EvaluateDependencies();
			
			// Points must be cached before spirals, because _GenerateSpirals reads _points and, in
			// auto mode, _HoleDiameters.
			if (_points == null) {
				_points = GetPointList();
			}

			if (_points == null) {
				return;
			}

			// This can stay null, in which case _PaintHole draws only the hole circles.
			if (_SpiralPolylines == null) {
				_SpiralPolylines = _GenerateSpirals();
			}
			if (this._circ == null) {
				// A unit-diameter template circle, scaled per hole by its diameter when drawn.
				this._circ = new Circle(0, 0, 0.5);
			}
			foreach (Point3F pt in _points) {
				_PaintHole(iv, d3d, arccolor, linecolor, pt, this._circ);
			}
			base.Paint(iv, d3d, arccolor, linecolor, selected);
		}

		private Circle _circ = null;
		
		/// <summary>
		/// Cached hole centres. Null means they are rebuilt on next use.
		/// </summary>
		private Point3FArray _points = null;

		[NonSerialized]
		protected List<Surface> _CutWidths;
		
		/// <summary>
		/// Draws the hole circle at the stock surface and at the target depth, then the helix
		/// translated to the hole centre at GetZStart.
		/// </summary>
		private void _PaintHole(ICADView iv, Display3D d3d, Color arccolor, 
			Color linecolor, Point3F point, Circle phole)
		{
			Matrix4x4F mx = new Matrix4x4F();
			double holediam = _GetHoleDiameter(point);
			
            if (phole != null) {
							
                // The template has diameter 1, so scaling by holediam gives the true size.
                mx.Scale(holediam, holediam, 1);
                mx.m[12] = point.X;
                mx.m[13] = point.Y;
                mx.m[14] = StockSurface.Cached;

                d3d.ModelTransform = mx;

                d3d.LineColor = arccolor;

                phole.Paint(d3d);
			
				mx.m[14] = TargetDepth.Cached;

                d3d.ModelTransform = mx;

                phole.Paint(d3d);
            }
			
			if (_SpiralPolylines == null) {
				return;
			}

			mx.m[14] = GetZStart();
			// Resets the X and Y scale so the helix, already built at full size, is not scaled
			// again.
			mx.m[0] = 1;
			mx.m[5] = 1;

			d3d.ModelTransform = mx;

			d3d.LineColor = linecolor;

			double holediameter;
			if (auto_hole_diameter) {
				holediameter = _HoleDiameters[point];
			}
			else {
				holediameter = 
					HoleDiameter.Cached - _GetRoughingClearance() * 2;
			}
			// The lookup key is recomputed exactly as in _GenerateSpirals, so equal expressions
			// find the same entry.
			Polyline pl = _SpiralPolylines[holediameter];
			if (pl != null) {
				pl.Paint(d3d);
				PaintDirectionVector(iv, pl, d3d, mx);
			}
		}
		
		#region Post Processor
		public override bool PreProcess(MachineOpToGCode gcg)
		{
			if (!base.PreProcess(gcg)) {
				return false;
			}

			// Exposes the raw cached settings to post-processor macros. The hole diameter is
			// passed without the roughing clearance.
			gcg.PostProcessor.SetMacro("$mop.holediameter",
				HoleDiameter.Cached.ToString(
					gcg.PostProcessor.NumberFormat));
			gcg.PostProcessor.SetMacro("$mop.targetdepth",
				TargetDepth.Cached.ToString(
					gcg.PostProcessor.NumberFormat));
			gcg.PostProcessor.SetMacro("$mop.depthincrement",
				DepthIncrement.Cached.ToString(
					gcg.PostProcessor.NumberFormat));

			return true;
		}

		private double _GetHoleDiameter(Point3F point)
		{
			// The hole is never drawn smaller than the tool diameter.
			double holediam = ToolDiameter.Cached;
			double diameter = 0;
			if (auto_hole_diameter) {
				diameter = _HoleDiameters[point];
			}
			else {
				diameter = 
					HoleDiameter.Cached - _GetRoughingClearance() * 2;
			}
			// For example, an effective 3 with a 6 tool draws a 6 circle.
			holediam = Math.Max(diameter, holediam);
			return holediam;
		}
		
		public override void PostProcess(MachineOpToGCode gcg)
		{
			gcg.DefaultStockHeight = StockSurface.Cached;
			
			if (TargetDepth.Cached > StockSurface.Cached)
			{
				ThisApplication.AddLogMessage(TextTranslation.Resource(
					"TARGETDEPTH_ABOVE_STOCK"));
			}
			
			if (_SpiralPolylines == null) 
				_SpiralPolylines = _GenerateSpirals();

			// Points are recomputed with the nesting transform instead of reusing _points. In auto
			// mode this also rebuilds _HoleDiameters under the transformed centres that
			// _PostProcessHole looks up.
			Point3FArray pts = GetPointList(gcg.NestTransform);

			if (pts == null) {
				return;
			}
			
			bool is_start = true;
			
			foreach (Point3F pt in pts)
			{
				if (is_start)
				{
					// Before the first hole the machine is positioned at the clearance plane above
					// it, and the X, Y, Z, R, P, Q and F words are then set to NaN once.
					gcg.CheckPosition(pt.X, pt.Y, 
						ClearancePlane.Cached);
					is_start = false;
					gcg._gcode.SetToken("X", Double.NaN);
					gcg._gcode.SetToken("Y", Double.NaN);
					gcg._gcode.SetToken("Z", Double.NaN);
					gcg._gcode.SetToken("R", Double.NaN);
					gcg._gcode.SetToken("P", Double.NaN);
					gcg._gcode.SetToken("Q", Double.NaN);
					gcg._gcode.SetToken("F", Double.NaN);
				}

				_PostProcessHole(gcg, pt);
			}
		}
		
		private void _PostProcessHole(MachineOpToGCode gcg, Point3F point)
		{
			double x = point.X;
			double y = point.Y;
			double z = TargetDepth.Cached;
			gcg.ApplyGCodeOrigin(ref x, ref y, ref z);
			
			double holediameter;
			if (auto_hole_diameter) {
				holediameter = _HoleDiameters[point];
			}
			else {
				holediameter = 
					HoleDiameter.Cached - _GetRoughingClearance() * 2;
			}
			// The shared spiral is copied, not modified. The copy is translated to the hole centre
			// and GetZStart, which turns its relative Z values into absolute depths.
			Polyline pl = _SpiralPolylines[holediameter];
			if (pl != null)
			{
				Polyline copy = new Polyline(pl);
				copy.Transform = new Matrix4x4F();
				copy.Transform.m[12] = point.X;
				copy.Transform.m[13] = point.Y;
				copy.Transform.m[14] = GetZStart();
				copy.ApplyTransformation();
				gcg.AppendPolyLine(copy, Double.NaN, false);
			}
		}
		#endregion Post Processor

		// Deal with autocalculation of values
		public override bool EvaluateAutoCBValue(ICBValue toset, string name)
		{
			// Marks the diameter as per-hole and drops the cached points, so the next GetPointList
			// fills _HoleDiameters. No value is cached for this property.
			if (name == "HoleDiameter") {
				auto_hole_diameter = true;
				this._points = null;
				return true;
			}
			else if (name == "ToolFluteLength") {
				
				double len = 0.0;
				int toolnum = 0;
				bool found = false;
				
				// The tool number comes from this operation first, then the part, then the file's
				// machining options. The first one found is used.
				if (!this.ToolNumber.IsCacheSet) {
					this.EvaluateCBValue("ToolNumber");
				}
				if (this.ToolNumber.IsValue || this.ToolNumber.Cached != 0) {
					toolnum = this.ToolNumber.Cached;
					found = true;
				}
				if (!found && Part != null && Part.ToolNumber != 0) {
					toolnum = Part.ToolNumber;
					found = true;
				}
				if (!found && CADFile != null 
					&& CADFile.MachiningOptions.ToolNumber != 0) {
						
					toolnum = CADFile.MachiningOptions.ToolNumber;
					found = true;
				}
				
				// The flute length stays 0 when no tool number is found, when there is no part, or
				// when the library has no such tool.
				if (found && Part != null) {
					ToolDefinition tool = 
						CAMUtils.FindToolIndex(toolnum,
							this.Part.GetToolLibrary(), 
							this.CADFile);
					if (tool != null) {
						len = tool.FluteLength;
					}
				}
				toset.SetCache(len);
				return true;
			}
			return base.EvaluateAutoCBValue(toset, name);
		}
		/// <summary>
		/// Returns one circle per hole, sized by _GetHoleDiameter and placed at the target depth.
		/// </summary>
		public override List<Polyline> GetOutlines()
		{
			_EvaluateDependencies();
			if (_points == null) {
				_points = GetPointList();
			}
			if (_points == null) {
				return null;
			}
			List<Polyline> outlines = new List<Polyline>();
			if (this._circ == null) {
				this._circ = new Circle(0, 0, 0.5);
			}
			foreach (Point3F pt in _points) {
				double holediam = _GetHoleDiameter(pt);
				
                Polyline pl = this._circ.ToPolyline();
                if (pl != null) {
                    Matrix4x4F mx = Matrix4x4F.Identity;
                    mx.Scale(holediam, holediam, 1);
				    mx.m[12] = pt.X;
				    mx.m[13] = pt.Y;
				    mx.m[14] = TargetDepth.Cached;
				    pl.ApplyTransformation(mx);
				    outlines.Add(pl);
                }
			}
			return outlines;
		}

		/// <summary>
		/// Built once and cached until Update. Each entry is a tool-wide band over the last five points of a
		/// hole's path, set just below its lowest Z.
		/// </summary>
		public override List<Surface> GetCutWidths()
		{
			if (this._CutWidths != null) {
				return this._CutWidths;
			}

			_EvaluateDependencies();
			if (_points == null) {
				_points = GetPointList();
			}
			if (_points == null) {
				return null;
			}
			_CutWidths = new List<Surface>();
			foreach (Point3F pt in _points) {
				double holediameter;
				if (auto_hole_diameter) {
					holediameter = _HoleDiameters[pt];
				}
				else {
					holediameter = 
						HoleDiameter.Cached - _GetRoughingClearance() * 2;
				}
				// The key must match the one built by _GenerateSpirals, and the dictionary must
				// already be filled.
				Polyline pl = _SpiralPolylines[holediameter];
				if (pl != null)
				{
					Polyline copy = new Polyline(pl);
					copy.Transform = new Matrix4x4F();
					copy.Transform.m[12] = pt.X;
					copy.Transform.m[13] = pt.Y;
					copy.Transform.m[14] = GetZStart();
					copy.ApplyTransformation();
					
					// Output a wideline for the final point of the helix
					int count = 4;
					count++;
					// Takes at most the last five points, or fewer when the path is shorter.
					count = Math.Min(count, copy.Points.Count);
					
					Polyline extract = new Polyline();
					for (int i=copy.Points.Count-count; i<copy.Points.Count; i++) {
						extract.Points.Add(new PolylineItem(
							copy.Points[i].Point, copy.Points[i].Bulge));
					}
					PolylineToMesh ptm = new PolylineToMesh(extract);
					
					// The band is lowered by 0.001 from the Z of the extract's final point and is
					// as wide as the tool.
					Matrix4x4F tr = Matrix4x4F.Translation(0, 0, 
						extract.Points[extract.Points.Count-1].Point.Z - 0.001);
						
					Surface wl = ptm.ToWideLine(
						base.ToolDiameter.Cached);
					wl.ApplyTransformation(tr);
						
					_CutWidths.Add(wl);
				}
			}
			return _CutWidths;
		}		
		
		public override void PropertyChanged(string propertyname, object newvalue)
		{
			// These changes can alter which other properties apply, so the property grid is
			// redrawn before the base handling runs.
			if (propertyname == "ToolProfile" 
			 || propertyname == "HoleDiameter") {
				CamBamUI.MainUI.ObjectProperties.Refresh();
			}
				base.PropertyChanged(propertyname, newvalue);
		}

        #region IIcon Members

        /// <summary>
        /// The active and inactive icon keys and images used for this operation in the user
        /// interface.
        /// </summary>
        [Browsable(false)]
        public string ActiveIconKey
        {
            get {
                return "cam_threading1";
            }
        }

        [Browsable(false)]
        public string InactiveIconKey
        {
            get {
                return "cam_threading0";
            }
        }

        [Browsable(false)]
        public Image ActiveIconImage
        {
            get {
                return Resource1.cam_threading1;
            }
        }

        [Browsable(false)]
        public Image InactiveIconImage
        {
            get {
                return Resource1.cam_threading0;
            }
        }

        #endregion
	}
}
