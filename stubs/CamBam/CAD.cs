// Stand-in for the host program's API (CamBam.CAD): the drawing and its shapes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using CamBam.CAM;
using CamBam.Geom;
using CamBam.UI;

namespace CamBam.CAD
{
	[XmlInclude(typeof(Circle)), XmlInclude(typeof(PointList)), XmlInclude(typeof(Polyline))]
	public abstract class Entity
	{
		public int ID;
		public Matrix4x4F Transform = new Matrix4x4F();

		public virtual Entity Clone() => (Entity)MemberwiseClone();

		/// <summary>Moves the shape's own geometry.</summary>
		public abstract bool ApplyTransformation(Matrix4x4F mx);

		/// <summary>Points on the shape, arcs followed in short steps.</summary>
		internal abstract IEnumerable<Point3F> Outline();

		public void GetExtrema(ref Point3F min, ref Point3F max)
		{
			foreach (Point3F p in Outline()) {
				min = min.IsUndefined ? p : new Point3F(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
				max = max.IsUndefined ? p : new Point3F(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
			}
		}
	}

	public class Circle : Entity
	{
		public Point3F Center;
		public double Diameter;

		public Circle() { }
		public Circle(double x, double y, double radius) { Center = new Point3F(x, y, 0); Diameter = radius * 2; }

		/// <summary>A closed polyline of two half-circle arcs.</summary>
		public Polyline ToPolyline()
		{
			Polyline p = new Polyline { Closed = true };
			p.Add(new Point3F(Center.X + Diameter / 2, Center.Y, Center.Z), 1);
			p.Add(new Point3F(Center.X - Diameter / 2, Center.Y, Center.Z), 1);
			return p;
		}

		public void Paint(Display3D d3d) => ToPolyline().Paint(d3d);

		public override bool ApplyTransformation(Matrix4x4F mx)
		{
			Center = mx.Apply(Center);
			Diameter *= Math.Sqrt(mx.m[0] * mx.m[0] + mx.m[1] * mx.m[1]);
			return true;
		}

		internal override IEnumerable<Point3F> Outline() => ToPolyline().Trace();
	}

	public class PointList : Entity
	{
		public List<Point3F> Points = new List<Point3F>();

		public override Entity Clone()
		{
			PointList copy = (PointList)base.Clone();
			copy.Points = new List<Point3F>(Points);
			return copy;
		}

		public override bool ApplyTransformation(Matrix4x4F mx)
		{
			Points = Points.ConvertAll(mx.Apply);
			return true;
		}

		internal override IEnumerable<Point3F> Outline() => Points;
	}

	/// <summary>A vertex; Bulge is tan(sweep / 4) of the arc to the next one, positive counter-clockwise.</summary>
	public class PolylineItem
	{
		public Point3F Point;
		public double Bulge;

		public PolylineItem() { }
		public PolylineItem(Point3F point, double bulge) { Point = point; Bulge = bulge; }
	}

	public class Polyline : Entity
	{
		public List<PolylineItem> Points = new List<PolylineItem>();
		public bool Closed;

		public Polyline() { }
		public Polyline(Polyline src)
		{
			Points = src.Points.ConvertAll(i => new PolylineItem(i.Point, i.Bulge));
			Closed = src.Closed;
			ID = src.ID;
			Transform = src.Transform;
		}

		public override Entity Clone() => new Polyline(this);

		public void Add(Point3F point) => Add(point, 0);
		public void Add(Point3F point, double bulge) => Points.Add(new PolylineItem(point, bulge));

		/// <summary>A point within tolerance of the last one only replaces the last one's bulge.</summary>
		public void Add(double x, double y, double z, double bulge, double tolerance)
		{
			PolylineItem last = Points.LastOrDefault();
			if (last != null && Math.Abs(last.Point.X - x) <= tolerance && Math.Abs(last.Point.Y - y) <= tolerance
				&& Math.Abs(last.Point.Z - z) <= tolerance) {
				last.Bulge = bulge;
			} else {
				Add(new Point3F(x, y, z), bulge);
			}
		}

		public void InsertSegmentBefore(int index, PolylineItem item) => Points.Insert(index, item);

		/// <summary>The same path walked the other way: bulges move one place and change sign.</summary>
		public void Reverse()
		{
			PolylineItem[] old = Points.ToArray();
			int n = old.Length;
			for (int j = 0; j < n; j++) {
				Points[j] = new PolylineItem(old[n - 1 - j].Point,
					(j < n - 1 || Closed) ? -old[(2 * n - 2 - j) % n].Bulge : 0);
			}
		}

		/// <summary>Applies the polyline's own Transform, then resets it.</summary>
		public bool ApplyTransformation()
		{
			ApplyTransformation(Transform);
			Transform = new Matrix4x4F();
			return true;
		}

		public override bool ApplyTransformation(Matrix4x4F mx)
		{
			foreach (PolylineItem i in Points) i.Point = mx.Apply(i.Point);
			return true;
		}

		public void Paint(Display3D d3d) => d3d.DrawStrip(Trace());

		internal override IEnumerable<Point3F> Outline() => Trace();

		/// <summary>The path's points, each arc followed in steps of at most 5 degrees, Z linear along it.</summary>
		internal List<Point3F> Trace()
		{
			List<Point3F> r = new List<Point3F>();
			int segments = Closed ? Points.Count : Points.Count - 1;
			for (int i = 0; i < Points.Count; i++) {
				Point3F a = Points[i].Point;
				r.Add(a);
				if (i >= segments) break;
				Point3F b = Points[(i + 1) % Points.Count].Point;
				double bulge = Points[i].Bulge;
				if (bulge == 0 || (a.X == b.X && a.Y == b.Y)) continue;
				Point3F c = ArcCentre(a, b, bulge);
				double sweep = 4 * Math.Atan(bulge), radius = Math.Sqrt((a.X - c.X) * (a.X - c.X) + (a.Y - c.Y) * (a.Y - c.Y));
				double start = Math.Atan2(a.Y - c.Y, a.X - c.X);
				int n = (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 36));
				for (int k = 1; k < n; k++) {
					double t = (double)k / n;
					r.Add(new Point3F(c.X + radius * Math.Cos(start + t * sweep), c.Y + radius * Math.Sin(start + t * sweep),
						a.Z + t * (b.Z - a.Z)));
				}
			}
			if (Closed && Points.Count > 0) r.Add(Points[0].Point);
			return r;
		}

		/// <summary>Centre of the arc from a to b with the given bulge (a's Z).</summary>
		internal static Point3F ArcCentre(Point3F a, Point3F b, double bulge)
		{
			double d = (1 - bulge * bulge) / (4 * bulge);
			return new Point3F((a.X + b.X) / 2 - (b.Y - a.Y) * d, (a.Y + b.Y) / 2 + (b.X - a.X) * d, a.Z);
		}
	}

	/// <summary>A triangle mesh: each three points make a triangle.</summary>
	public class Surface
	{
		public List<Point3F> Points = new List<Point3F>();

		public void ApplyTransformation(Matrix4x4F mx) => Points = Points.ConvertAll(mx.Apply);
	}

	public class PolylineToMesh
	{
		readonly Polyline _path;

		public PolylineToMesh(Polyline path) { _path = path; }

		/// <summary>A flat band (Z 0) of the given width centred on the path.</summary>
		public Surface ToWideLine(double width)
		{
			Surface s = new Surface();
			List<Point3F> pts = _path.Trace();
			for (int i = 0; i + 1 < pts.Count; i++) {
				Point3F a = pts[i], b = pts[i + 1];
				if (a.X == b.X && a.Y == b.Y) continue;
				Vector2F v = new Vector2F((Point2F)a, (Point2F)b).Unit();
				double ox = -v.Y * width / 2, oy = v.X * width / 2;
				Point3F a1 = new Point3F(a.X + ox, a.Y + oy, 0), a2 = new Point3F(a.X - ox, a.Y - oy, 0);
				Point3F b1 = new Point3F(b.X + ox, b.Y + oy, 0), b2 = new Point3F(b.X - ox, b.Y - oy, 0);
				s.Points.AddRange(new[] { a1, a2, b1, b1, a2, b2 });
			}
			return s;
		}
	}

	public class MachiningOptions
	{
		public int ToolNumber;

		public void UpdateGeometryExtrema(CADFile file) { }
	}

	/// <summary>The drawing: its shapes, its parts (which hold the operations) and its machining options.</summary>
	public class CADFile
	{
		public List<Entity> Shapes = new List<Entity>();
		public List<CAMPart> Parts = new List<CAMPart>();
		public MachiningOptions MachiningOptions = new MachiningOptions();

		/// <summary>Types that plug-ins add for saving; null until one does.</summary>
		public static List<Type> ExtraTypes;

		public Entity FindPrimitive(int id) => Shapes.Find(e => e.ID == id);

		/// <summary>Adds a shape under a new unique ID.</summary>
		public void Add(Entity shape)
		{
			shape.ID = Shapes.Select(e => e.ID).DefaultIfEmpty().Max() + 1;
			Shapes.Add(shape);
		}

		public static XmlSerializer Serializer() => new XmlSerializer(typeof(CADFile), (ExtraTypes ?? new List<Type>()).Distinct().ToArray());

		public static CADFile Load(string path)
		{
			using (FileStream f = File.OpenRead(path)) {
				CADFile file = (CADFile)Serializer().Deserialize(f);
				foreach (CAMPart part in file.Parts) {
					foreach (MachineOp op in part.MachineOps) {
						op.Part = part;
						op.CADFile = file;
					}
				}
				return file;
			}
		}
	}

	public static class PolylineUtils
	{
		/// <summary>True when the view has a selection; else logs a message.</summary>
		public static bool ConfirmSelected(ICADView view)
		{
			if (view.Selection.Count > 0) return true;
			ThisApplication.AddLogMessage("Nothing is selected.");
			return false;
		}
	}
}
