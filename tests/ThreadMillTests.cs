/*
 * Tests that drive the threading plug-in through the stub host. Each test instance builds a new
 * CamBamUI and calls InitPlugin, then adds shapes to the drawing, selects them, clicks the Thread
 * Mill menu item and reads back the MOPThreading it inserted. The G-code comes from
 * MachineOpToGCode.Write, and Moves parses it into move tuples, whose positions, depths and arc
 * words the assertions check. The tests run one at a time because CamBamUI.MainUI and
 * CADFile.ExtraTypes are static, and each new UI and InitPlugin call would overwrite what a
 * parallel test relies on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CamBam.CAD;
using CamBam.CAM;
using CamBam.Geom;
using CamBam.Library;
using CamBam.UI;
using CamBam.Values;
using ThreadingMOP;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Drives the plug-in as the host does: a new UI, InitPlugin, a drawing, the menu click.</summary>
public class ThreadMillTests
{
	/// <summary>
	/// xUnit builds a new instance of the class for each test, so each test starts with an empty
	/// drawing and no parts.
	/// </summary>
	readonly CamBamUI _ui = new CamBamUI();

	public ThreadMillTests() => ThreadingMOPPlugin.InitPlugin(_ui);

	CADFile Drawing => _ui.ActiveView.CADFile;
	/// <summary>
	/// The stub's Menus constructor adds six host items at indexes 0 to 5, so index 6 is the first
	/// item appended after them. The first test checks that this item is Thread Mill.
	/// </summary>
	ToolStripItem ThreadMill => _ui.Menus.mnuMachining.DropDownItems[6];

	MOPThreading Insert(params Entity[] shapes)
	{
		// The selection is cleared first so that earlier calls leave nothing selected. Drawing.Add
		// gives each shape a new ID (the highest ID plus one) before it is selected, and the
		// operation records those IDs.
		_ui.ActiveView.Selection.Clear();
		foreach (Entity shape in shapes) {
			Drawing.Add(shape);
			_ui.ActiveView.Selection.Add(shape);
		}
		ThreadMill.PerformClick();
		// InsertMOP puts every operation into the first part, so the operation just inserted is
		// the last one there.
		return (MOPThreading)Drawing.Parts[0].MachineOps.Last();
	}

	/// <summary>Holes of 10 cut with a 6 mm tool down to -12 in steps of 1.5.</summary>
	MOPThreading Thread(params Entity[] shapes)
	{
		MOPThreading op = Insert(shapes);
		op.HoleDiameter = new CBValue<double>(10);
		op.TargetDepth = new CBValue<double>(-12);
		op.DepthIncrement = new CBValue<double>(1.5);
		op.ToolDiameter = new CBValue<double>(6);
		return op;
	}

	/// <summary>Each move of the program: its G word and end point (omitted words carried over), I and J.</summary>
	static List<(string G, double X, double Y, double Z, double I, double J)> Moves(string gcode)
	{
		// Only lines whose first word starts with G count as moves. The "( ... )" comment lines
		// and M30 are skipped.
		var moves = new List<(string, double, double, double, double, double)>();
		double x = double.NaN, y = double.NaN, z = double.NaN;
		foreach (string[] words in gcode.Split('\n').Select(l => l.Trim().Split(' ')).Where(w => w[0].StartsWith("G"))) {
			// The writer leaves out an X, Y or Z word when it has not changed, so the last value
			// read is carried over. Until a word first appears, its value is NaN. The first
			// matching word on the line is used.
			double Word(char c, double old) =>
				words.Where(w => w[0] == c).Select(w => double.Parse(w.Substring(1), CultureInfo.InvariantCulture)).DefaultIfEmpty(old).First();
			x = Word('X', x);
			y = Word('Y', y);
			z = Word('Z', z);
			moves.Add((words[0], x, y, z, Word('I', 0), Word('J', 0)));
		}
		return moves;
	}

	/// <summary>
	/// The distance in the plane only; Z is ignored.
	/// </summary>
	static double Distance(Point3F p, double x, double y) => Math.Sqrt((p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y));

	[Fact]
	public void InitPlugin_AddsThreadMillAtIndexSixAndRegistersForSaving()
	{
		// ExtraTypes is static, and the constructor's InitPlugin has already filled it. Clearing
		// it first shows that this InitPlugin call adds the type by itself.
		CADFile.ExtraTypes = null;
		CamBamUI ui = new CamBamUI();
		ThreadingMOPPlugin.InitPlugin(ui);
		ToolStripItem item = ui.Menus.mnuMachining.DropDownItems[6];
		Assert.Equal("Thread Mill", item.Text);
		Assert.NotNull(item.Image);
		Assert.Contains(typeof(MOPThreading), CADFile.ExtraTypes);
	}

	[Fact]
	public void ThreadMillClick_InsertsAThreadForTheSelectionOnly()
	{
		ThreadMill.PerformClick();
		// InsertMOP would have created Part1, so the empty Parts list shows that no operation was
		// inserted while nothing was selected.
		Assert.Empty(Drawing.Parts);

		Circle a = new Circle(0, 0, 5), b = new Circle(20, 0, 5);
		MOPThreading op = Insert(a, b);
		Assert.Single(Drawing.Parts[0].MachineOps);
		Assert.Equal("Thread", op.Name);
		Assert.Equal(new[] { a.ID, b.ID }, op.PrimitiveIds);
	}

	[Fact]
	public void GenerateToolpaths_RapidsForEachHole_AndErrorsSetCalculationError()
	{
		MOPThreading op = Thread(new Circle(0, 0, 5), new Circle(20, 0, 5));
		op.GenerateToolpaths();
		Assert.Equal(MachineOpStatus.CalculationOK, op.MachineOpStatus);
		// Down and up at each hole, and one move across between them.
		Assert.Equal(3, op.Toolpaths2.Rapids.Count);

		var faults = new Action<MOPThreading>[] {
			o => o.TargetDepth = new CBValue<double>(1),      // above the stock surface
			o => o.ToolDiameter = new CBValue<double>(10),    // hole too small for the tool
			o => o.DepthIncrement = new CBValue<double>(-1),  // depth increment not positive
			o => Drawing.Shapes.Clear(),                      // its shapes gone: no holes
		};
		foreach (Action<MOPThreading> fault in faults) {
			// Each fault gets a new one-hole operation in the same drawing, so one fault does not
			// change the operation another fault is tested on.
			MOPThreading bad = Thread(new Circle(0, 0, 5));
			fault(bad);
			bad.GenerateToolpaths();
			Assert.Equal(MachineOpStatus.CalculationError, bad.MachineOpStatus);
		}
	}

	[Fact]
	public void DefaultHoleDiameter_TakesEachHoleSizeFromItsShape()
	{
		Polyline rectangle = new Polyline { Closed = true };
		foreach (var (x, y) in new[] { (52, -6), (68, -6), (68, 6), (52, 6) }) rectangle.Add(new Point3F(x, y, 0));
		// The Transform is not applied to the centre, but the test expects this hole at (0, 40).
		Circle moved = new Circle(0, 0, 5) { Transform = Matrix4x4F.Translation(0, 40, 0) };
		MOPThreading op = Thread(new Circle(0, 0, 5), new Circle(30, 0, 8), rectangle, moved);
		// A new CBValue is unset ("Default"), so each hole's size must come from its own shape.
		op.HoleDiameter = new CBValue<double>();

		// Only G2 and G3 moves are kept, so the lead-in moves and rapids do not affect the radius
		// measured.
		var arcs = Moves(MachineOpToGCode.Write(Drawing)).Where(m => m.G != "G1" && m.G != "G0").ToList();
		// The helix of the tool centre: hole diameter less the tool, halved; the rectangle by its mean extent.
		foreach (var (x, y, radius) in new[] { (0.0, 0.0, 2.0), (30.0, 0.0, 5.0), (60.0, 0.0, 4.0), (0.0, 40.0, 2.0) }) {
			// The window of 10 around each centre takes in one hole only, since the holes are at
			// least 30 apart. The largest arc end distance must equal the helix radius to 4
			// decimal places.
			Assert.Equal(radius, arcs.Where(m => Math.Abs(m.X - x) < 10 && Math.Abs(m.Y - y) < 10)
				.Max(m => Distance(new Point3F(m.X, m.Y, 0), x, y)), 4);
		}
	}

	[Fact]
	public void DefaultFluteLength_FromThePartsTool_StartsTheHelixBelowTheStock()
	{
		MOPThreading op = Thread(new Circle(0, 0, 5));
		// The tool goes into this part's own library; the operation picks it by its number, 3.
		op.Part.ToolLibrary.Add(new ToolDefinition { Index = 3, FluteLength = 4 });
		op.ToolNumber = new CBValue<int>(3);
		double HelixTop() => Moves(MachineOpToGCode.Write(Drawing)).First(m => m.G == "G2").Z;
		// With a flute length of 4, the first G2 arc starts at Z -4.
		Assert.Equal(-4, HelixTop(), 4);

		// Never lower than 1.5 steps above the target: -12 + 2.25.
		op.Part.ToolLibrary[0].FluteLength = 11;
		// This reports the change to the operation as the property grid would, so the flute length
		// default is worked out again before the next Write.
		op.PropertyChanged("ToolNumber", op.ToolNumber);
		Assert.Equal(-9.75, HelixTop(), 4);
	}

	[Fact]
	public void GCode_HelixToTargetDepthAtEachHole_InNearestOrder_WithDirectionRules()
	{
		MOPThreading op = Thread(new Circle(0, 0, 5), new Circle(40, 0, 5), new Circle(20, 0, 5));
		string gcode = MachineOpToGCode.Write(Drawing);
		// The operation sets these macros; the stub writer prints each one as a comment line.
		Assert.Contains("( $mop.holediameter = 10.0 )", gcode);
		Assert.Contains("( $mop.targetdepth = -12.0 )", gcode);
		Assert.Contains("( $mop.depthincrement = 1.5 )", gcode);
		// Each hole's path ends with the lead-out at its centre, at the target depth; nearest hole next.
		IEnumerable<double> HoleEnds() => Moves(MachineOpToGCode.Write(Drawing)).Where(m => m.Z == -12 && m.G != "G0").Select(m => m.X);
		// The holes were added at X 0, 40 and 20. The Standard optimisation visits them nearest
		// first: 0, 20, 40.
		Assert.Equal(new[] { 0.0, 20, 40 }, HoleEnds());
		op.OptimisationMode = new CBValue<OptimisationModeOptions>(OptimisationModeOptions.Off);
		op.PropertyChanged("OptimisationMode", op.OptimisationMode);
		// With optimisation Off, the holes keep their selection order.
		Assert.Equal(new[] { 0.0, 40, 20 }, HoleEnds());

		// (direction of the helix arcs, whether the path ends at the target) for each setting.
		(string, bool) Path(Action<MOPThreading> set)
		{
			MOPThreading t = Thread(new Circle(0, 0, 5));
			set(t);
			// A separate CADFile holding only this operation keeps the operations already in
			// Drawing out of the output. The operation's shapes are still found through its own
			// CADFile, which InsertMOP set.
			var moves = Moves(MachineOpToGCode.Write(new CADFile { Parts = { new CAMPart { MachineOps = { t } } } }));
			// The fourth arc move is taken as the helix direction. The flag is true when the last
			// move ends at Z -12.
			return (moves.Where(m => m.G == "G2" || m.G == "G3").ElementAt(3).G, moves.Last().Z == -12);
		}
		// With only the Thread settings, the helix runs G2 and the path ends at the target depth.
		// A left-hand thread changes only the direction.
		Assert.Equal(("G2", true), Path(t => { }));
		Assert.Equal(("G3", true), Path(t => t.ThreadHandedness = new CBValue<ThreadHandednessOptions>(ThreadHandednessOptions.LeftHand)));
		// Outside, or a CW spindle set alone, gives G3 and a path that ends away from the target.
		// CW with climb gives the default result back, and CCW with climb matches Outside.
		Assert.Equal(("G3", false), Path(t => t.InsideOutside = new CBValue<InsideOutsideOptions>(InsideOutsideOptions.Outside)));
		Assert.Equal(("G3", false), Path(t => t.SpindleDirection = new CBValue<SpindleDirectionOptions>(SpindleDirectionOptions.CW)));
		Assert.Equal(("G2", true), Path(t => {
			t.SpindleDirection = new CBValue<SpindleDirectionOptions>(SpindleDirectionOptions.CW);
			t.MillingDirection = new CBValue<MillingDirectionOptions>(MillingDirectionOptions.Climb);
		}));
		Assert.Equal(("G3", false), Path(t => {
			t.SpindleDirection = new CBValue<SpindleDirectionOptions>(SpindleDirectionOptions.CCW);
			t.MillingDirection = new CBValue<MillingDirectionOptions>(MillingDirectionOptions.Climb);
		}));
	}

	[Fact]
	public void Paint_DrawsEachHoleAtStockAndTargetDepth_AndItsHelix()
	{
		MOPThreading op = Thread(new Circle(0, 0, 5), new Circle(20, 0, 5));
		op.GenerateToolpaths();
		Display3D d3d = new Display3D();
		op.Paint(_ui.ActiveView, d3d, Color.Red, Color.Blue, false);
		foreach (double x in new[] { 0.0, 20 }) {
			foreach (double z in new[] { 0.0, -12 }) {
				// Red strips are the hole outlines. Every point must lie on the radius 5 circle,
				// at the stock top (0) or at the target depth (-12).
				Assert.Contains(d3d.Strips, s => s.Key == Color.Red && s.Value.All(p => Math.Abs(Distance(p, x, 0) - 5) < 1e-9 && p.Z == z));
			}
			// The blue helix stays within radius 2 and reaches Z -12. Trace steps each arc in at
			// most 5 degrees, 72 points a turn, so the helix has well over 100 points.
			Assert.Contains(d3d.Strips, s => s.Key == Color.Blue && s.Value.Count > 100
				&& s.Value.All(p => Distance(p, x, 0) < 2 + 1e-9) && Math.Abs(s.Value.Min(p => p.Z) + 12) < 1e-9);
		}
	}

	[Fact]
	public void OutlinesAndCutWidths_OneForEachHole()
	{
		MOPThreading op = Thread(new Circle(0, 0, 5), new Circle(20, 0, 5));
		op.GenerateToolpaths();
		List<Polyline> outlines = op.GetOutlines();
		List<Surface> widths = op.GetCutWidths();
		Assert.Equal(2, outlines.Count);
		Assert.Equal(2, widths.Count);
		for (int i = 0; i < 2; i++) {
			Point3F min = Point3F.Undefined, max = Point3F.Undefined;
			outlines[i].GetExtrema(ref min, ref max);
			// Each outline spans its hole, radius 5 around X 0 or X 20, down to Z -12. The X and Y
			// values are rounded because the traced circle points carry floating-point error.
			Assert.Equal((i * 20 - 5, -5.0, -12.0, i * 20 + 5, 5.0), (Math.Round(min.X, 6), Math.Round(min.Y, 6), min.Z, Math.Round(max.X, 6), Math.Round(max.Y, 6)));
			// A tool-wide band over the end of the path, just below the target depth.
			Assert.NotEmpty(widths[i].Points);
			// A band 6 wide centred on the radius 2 path reaches 2 + 3 = 5 from the centre.
			Assert.All(widths[i].Points, p => Assert.True(Distance(p, i * 20, 0) <= 5 + 1e-9 && Math.Abs(p.Z + 12.001) < 1e-9));
		}
		// A changed depth builds them anew.
		op.TargetDepth = new CBValue<double>(-6);
		// Without this call the cached depth would be used, and the bands would stay at -12.001.
		op.PropertyChanged("TargetDepth", op.TargetDepth);
		op.GenerateToolpaths();
		Assert.All(op.GetCutWidths()[0].Points, p => Assert.Equal(-6.001, p.Z, 9));
	}

	[Fact]
	public void Clone_KeepsTheThreadSettings()
	{
		MOPThreading op = Thread(new Circle(0, 0, 5));
		op.InsideOutside = new CBValue<InsideOutsideOptions>(InsideOutsideOptions.Outside);
		op.ThreadHandedness = new CBValue<ThreadHandednessOptions>(ThreadHandednessOptions.LeftHand);
		op.MillingDirection = new CBValue<MillingDirectionOptions>(MillingDirectionOptions.Climb);
		op.ToolFluteLength = new CBValue<double>(5);
		MOPThreading copy = (MOPThreading)op.Clone();
		Assert.NotSame(op, copy);
		// The two objects are compared by their XML, so every serialized setting must match; the
		// ignored Part and CADFile links are left out.
		Assert.Equal(Xml(op), Xml(copy));
	}

	static string Xml(object o)
	{
		StringWriter w = new StringWriter();
		new System.Xml.Serialization.XmlSerializer(o.GetType()).Serialize(w, o);
		return w.ToString();
	}

	[Fact]
	public void Saving_KeepsTheSettingsAndLeavesUnsetValuesDefault()
	{
		MOPThreading op = Thread(new Circle(0, 0, 5), new Circle(20, 0, 8));
		op.ThreadHandedness = new CBValue<ThreadHandednessOptions>(ThreadHandednessOptions.LeftHand);
		string gcode = MachineOpToGCode.Write(Drawing);
		string path = Path.GetTempFileName();
		// CADFile.Serializer includes the types in ExtraTypes, which InitPlugin registered, so a
		// MOPThreading can be written and read back.
		using (FileStream f = File.Create(path)) CADFile.Serializer().Serialize(f, Drawing);

		// Load sets each operation's Part and CADFile again, because those links are not saved.
		_ui.ActiveView.CADFile = CADFile.Load(path);
		MOPThreading loaded = (MOPThreading)Drawing.Parts[0].MachineOps[0];
		Assert.Equal(ThreadHandednessOptions.LeftHand, loaded.ThreadHandedness.Value);
		// XmlSerializer writes Value only when ValueSpecified is true, so a setting left at
		// Default comes back unset.
		Assert.True(loaded.InsideOutside.IsAuto);
		Assert.True(loaded.ToolFluteLength.IsAuto);
		Assert.Equal(gcode, MachineOpToGCode.Write(Drawing));
	}

	[Fact]
	public void PropertyGrid_ReadsHandednessByName_AndHoleDiameterChangeRefreshesAndRebuilds()
	{
		MOPThreading op = Thread(new Circle(0, 0, 5));
		PropertyDescriptor handedness = TypeDescriptor.GetProperties(op)["ThreadHandedness"];
		// CBValueConverter passes the text to the enum's own converter. The round trip shows that
		// converter maps the text "Left Hand" both ways.
		handedness.SetValue(op, handedness.Converter.ConvertFromString("Left Hand"));
		Assert.Equal(ThreadHandednessOptions.LeftHand, op.ThreadHandedness.Value);
		Assert.Equal("Left Hand", handedness.Converter.ConvertToString(handedness.GetValue(op)));

		op.GenerateToolpaths();
		Assert.False(op.NeedsRebuild);
		bool refreshed = false;
		// The handler records whether PropertyChanged refreshed the property grid's selection.
		_ui.ObjectProperties.SelectedObjectsChanged += (s, e) => refreshed = true;
		op.PropertyChanged("HoleDiameter", op.HoleDiameter);
		Assert.True(refreshed);
		Assert.True(op.NeedsRebuild);
	}

	[Fact]
	public void Icons_KeysAndImages()
	{
		// A bare MOPThreading with no host or drawing, so only the icon members are exercised.
		MOPThreading icon = new MOPThreading();
		Assert.Equal("cam_threading1", icon.ActiveIconKey);
		Assert.Equal("cam_threading0", icon.InactiveIconKey);
		Assert.Equal(new Size(16, 16), icon.ActiveIconImage.Size);
		Assert.Equal(new Size(16, 16), icon.InactiveIconImage.Size);
	}
}
