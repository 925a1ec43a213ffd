// Stand-in for the host program's API (CamBam.CAM): machining operations, parts and the G-code writer.
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;
using CamBam.CAD;
using CamBam.Geom;
using CamBam.Library;
using CamBam.UI;
using CamBam.Values;

namespace CamBam.CAM
{
	public enum InsideOutsideOptions { Inside, Outside }
	public enum MillingDirectionOptions { Conventional, Climb }
	public enum SpindleDirectionOptions { CW = 1, CCW = -1 }
	public enum OptimisationModeOptions { Standard, Off }
	public enum MachineOpStatus { NotCached, CalculationOK, CalculationError }

	public abstract class MachineOp
	{
		public string Name;
		public CBValue<double> StockSurface { get; set; }
		public CBValue<double> ClearancePlane { get; set; }
		public CBValue<double> ToolDiameter { get; set; }
		public CBValue<int> ToolNumber { get; set; }
		public CBValue<double> CutFeedrate { get; set; }
		public CBValue<double> PlungeFeedrate { get; set; }
		public CBValue<double> RoughingClearance { get; set; }
		public CBValue<SpindleDirectionOptions> SpindleDirection { get; set; }
		public CBValue<OptimisationModeOptions> OptimisationMode { get; set; }
		public CBValue<Matrix4x4F> Transform { get; set; }
		public CBValue<Point3F> StartPoint { get; set; }

		[XmlIgnore] public CAMPart Part { get; set; }
		[XmlIgnore] public CADFile CADFile { get { return _CADFile; } set { _CADFile = value; } }
		protected CADFile _CADFile;
		[XmlIgnore] public MachineOpStatus MachineOpStatus { get; set; }
		[XmlIgnore] public ToolpathSequence Toolpaths2 { get; set; }

		internal static IEnumerable<PropertyInfo> CBValueProperties(System.Type type) =>
			type.GetProperties().Where(p => typeof(ICBValue).IsAssignableFrom(p.PropertyType));

		public virtual MachineOp Clone() => (MachineOp)MemberwiseClone();
		public virtual string MOPTypeName => GetType().Name;
		public virtual bool NeedsRebuild => MachineOpStatus != MachineOpStatus.CalculationOK;

		/// <summary>An explicit value becomes the cache; else EvaluateAutoCBValue is asked.</summary>
		public void EvaluateCBValue(string name)
		{
			PropertyInfo p = GetType().GetProperty(name);
			ICBValue v = (ICBValue)p.GetValue(this, null);
			if (v.IsValue) {
				v.SetCache(v.Value);
			} else {
				EvaluateAutoCBValue(v, name);
			}
			p.SetValue(this, v, null);
		}

		public virtual bool EvaluateAutoCBValue(ICBValue toset, string name) => false;

		void EvaluateAll()
		{
			foreach (PropertyInfo p in CBValueProperties(GetType())) EvaluateCBValue(p.Name);
		}

		/// <summary>The host's "generate toolpaths".</summary>
		public void GenerateToolpaths()
		{
			MachineOpStatus = MachineOpStatus.NotCached;
			EvaluateAll();
			_GenerateToolpathsWorker();
		}

		protected virtual void _GenerateToolpathsWorker() { }

		protected void _GenerateToolpathsFinal() => ThisApplication.AddLogMessage("{0}: {1}", Name, MachineOpStatus);

		public void UpdateGeometryExtrema(CADFile file) { }

		public virtual bool PreProcess(MachineOpToGCode gcg)
		{
			EvaluateAll();
			return true;
		}

		public virtual void PostProcess(MachineOpToGCode gcg) { }

		public virtual List<Polyline> GetOutlines() => null;
		public virtual List<Surface> GetCutWidths() => null;

		public virtual void PropertyChanged(string propertyname, object newvalue) => Update();

		/// <summary>Clears every cached value; the toolpaths must be generated again.</summary>
		public virtual void Update()
		{
			foreach (PropertyInfo p in CBValueProperties(GetType())) {
				ICBValue v = (ICBValue)p.GetValue(this, null);
				v.ClearCache();
				p.SetValue(this, v, null);
			}
			MachineOpStatus = MachineOpStatus.NotCached;
		}

		/// <summary>Draws the rapids of the toolpaths.</summary>
		public virtual void Paint(ICADView view, Display3D d3d, Color arccolor, Color linecolor, bool selected)
		{
			if (Toolpaths2 == null) return;
			d3d.ModelTransform = new Matrix4x4F();
			d3d.LineColor = linecolor;
			foreach (Polyline rapid in Toolpaths2.Rapids) rapid.Paint(d3d);
		}

		/// <summary>A short mark along the path's first segment.</summary>
		public void PaintDirectionVector(ICADView view, Polyline path, Display3D d3d, Matrix4x4F mx)
		{
			d3d.ModelTransform = mx;
			d3d.DrawStrip(path.Trace().Take(2));
		}
	}

	public abstract class MOPFromGeometry : MachineOp
	{
		public List<int> PrimitiveIds = new List<int>();

		public MOPFromGeometry() { }

		public MOPFromGeometry(CADFile file, ICollection<Entity> shapes)
		{
			_CADFile = file;
			PrimitiveIds.AddRange(shapes.Select(e => e.ID));
		}

		public MOPFromGeometry(MOPFromGeometry src)
		{
			Name = src.Name;
			Part = src.Part;
			_CADFile = src._CADFile;
			PrimitiveIds.AddRange(src.PrimitiveIds);
			foreach (PropertyInfo p in CBValueProperties(typeof(MachineOp))) p.SetValue(this, p.GetValue(src, null), null);
		}
	}

	public class ToolpathSequence
	{
		public List<Polyline> Rapids = new List<Polyline>();

		public ToolpathSequence(MachineOp op) { }
	}

	public class CAMPart
	{
		public string Name;
		public int ToolNumber;
		public List<MachineOp> MachineOps = new List<MachineOp>();
		public ToolLibrary ToolLibrary = new ToolLibrary();

		public ToolLibrary GetToolLibrary() => ToolLibrary;
	}

	public static class CAMUtils
	{
		public static ToolDefinition FindToolIndex(int number, ToolLibrary library, CADFile file) =>
			library?.Find(t => t.Index == number);
	}

	public class PostProcessor
	{
		public string NumberFormat = "0.0###";
		internal readonly Dictionary<string, string> Macros = new Dictionary<string, string>();

		public void SetMacro(string name, string value) => Macros[name] = value;
	}

	/// <summary>The remembered value of each G-code word.</summary>
	public class GCodeWords
	{
		readonly Dictionary<string, double> _values = new Dictionary<string, double>();

		/// <summary>NaN forgets the word, so the next move writes it.</summary>
		public void SetToken(string word, double value) => _values[word] = value;

		/// <summary>" X1.5" when the value differs from the remembered one, else "".</summary>
		internal string Word(string word, double value, string format)
		{
			if (double.IsNaN(value) || (_values.TryGetValue(word, out double old) && old == value)) return "";
			_values[word] = value;
			return " " + word + value.ToString(format, CultureInfo.InvariantCulture);
		}
	}

	/// <summary>The host's G-code writer.</summary>
	public class MachineOpToGCode
	{
		public PostProcessor PostProcessor = new PostProcessor();
		public GCodeWords _gcode = new GCodeWords();
		public double DefaultStockHeight;
		public Matrix4x4F NestTransform;
		public Point3F GCodeOrigin;

		readonly StringBuilder _out = new StringBuilder();
		MachineOp _op;
		Point3F _at = Point3F.Undefined;

		/// <summary>The program for a drawing: each operation that generates without error, in order.</summary>
		public static string Write(CADFile file)
		{
			MachineOpToGCode gcg = new MachineOpToGCode();
			foreach (MachineOp op in file.Parts.SelectMany(p => p.MachineOps)) {
				if (op.NeedsRebuild) op.GenerateToolpaths();
				if (op.MachineOpStatus != MachineOpStatus.CalculationOK) continue;
				gcg._op = op;
				gcg._out.AppendLine("( " + op.Name + " )");
				if (!op.PreProcess(gcg)) continue;
				// This stub prints each macro as a comment line and then drops it; CamBam instead
				// fills macros into the post processor's templates.
				foreach (KeyValuePair<string, string> m in gcg.PostProcessor.Macros) gcg._out.AppendLine($"( {m.Key} = {m.Value} )");
				gcg.PostProcessor.Macros.Clear();
				op.PostProcess(gcg);
			}
			return gcg._out.AppendLine("M30").ToString();
		}

		public void ApplyGCodeOrigin(ref double x, ref double y, ref double z)
		{
			x -= GCodeOrigin.X;
			y -= GCodeOrigin.Y;
			z -= GCodeOrigin.Z;
		}

		/// <summary>When the tool is not over (x, y): a rapid to height z, then across.</summary>
		public void CheckPosition(double x, double y, double z)
		{
			if (_at.X == x && _at.Y == y) return;
			Move("G0", new Point3F(_at.X, _at.Y, z));
			Move("G0", new Point3F(x, y, z));
		}

		/// <summary>The path as cutting moves; z NaN keeps the path's own Z.</summary>
		public void AppendPolyLine(Polyline path, double z, bool reverse)
		{
			if (reverse) {
				path = new Polyline(path);
				path.Reverse();
			}
			List<Point3F> pts = path.Points.Select(i => double.IsNaN(z) ? i.Point : new Point3F(i.Point.X, i.Point.Y, z)).ToList();
			if (pts.Count == 0) return;
			if (!_at.Equals(pts[0])) {
				double clear = _op.ClearancePlane.Cached;
				Move("G0", new Point3F(_at.X, _at.Y, clear));
				Move("G0", new Point3F(pts[0].X, pts[0].Y, clear));
				Move("G1", pts[0], _op.PlungeFeedrate.Cached);
			}
			double feed = _op.CutFeedrate.Cached;
			int segments = path.Closed ? pts.Count : pts.Count - 1;
			for (int i = 0; i < segments; i++) {
				Point3F a = pts[i], b = pts[(i + 1) % pts.Count];
				double bulge = path.Points[i].Bulge;
				if (a.Equals(b)) continue;
				if (bulge == 0 || (a.X == b.X && a.Y == b.Y)) {
					Move("G1", b, feed);
				} else {
					Point3F c = Polyline.ArcCentre(a, b, bulge);
					Move(bulge < 0 ? "G2" : "G3", b, feed, c.X - a.X, c.Y - a.Y);
				}
			}
		}

		/// <summary>i and j: the arc's centre relative to the start, always written; NaN for no arc.</summary>
		void Move(string g, Point3F to, double feed = double.NaN, double i = double.NaN, double j = double.NaN)
		{
			string format = PostProcessor.NumberFormat;
			string arc = double.IsNaN(i) ? "" : " I" + i.ToString(format, CultureInfo.InvariantCulture) + " J" + j.ToString(format, CultureInfo.InvariantCulture);
			string words = _gcode.Word("X", to.X, format) + _gcode.Word("Y", to.Y, format) + _gcode.Word("Z", to.Z, format) + arc;
			if (words != "") _out.AppendLine(g + words + _gcode.Word("F", feed, format));
			_at = to;
		}
	}
}
