// Stand-in for the host program's API (CamBam.Geom): points, vectors and 4x4 transforms.
using System;
using System.Collections.Generic;

namespace CamBam.Geom
{
	public struct Point2F
	{
		public double X, Y;
		public Point2F(double x, double y) { X = x; Y = y; }
	}

	public struct Point3F
	{
		public double X, Y, Z;
		public Point3F(double x, double y, double z) { X = x; Y = y; Z = z; }
		public static Point3F Undefined => new Point3F(double.NaN, double.NaN, double.NaN);
		public bool IsUndefined => double.IsNaN(X) || double.IsNaN(Y) || double.IsNaN(Z);
		public static explicit operator Point2F(Point3F p) => new Point2F(p.X, p.Y);
	}

	public struct Vector2F
	{
		public double X, Y;
		public Vector2F(Point2F from, Point2F to) { X = to.X - from.X; Y = to.Y - from.Y; }
		public Vector2F Unit()
		{
			double len = Math.Sqrt(X * X + Y * Y);
			Vector2F v = this;
			v.X /= len;
			v.Y /= len;
			return v;
		}
	}

	/// <summary>Column-major: x' = m0 x + m4 y + m8 z + m12, and so on for y' and z'.</summary>
	public class Matrix4x4F
	{
		public double[] m = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

		public static Matrix4x4F Identity => new Matrix4x4F();

		public static Matrix4x4F Translation(double x, double y, double z)
		{
			Matrix4x4F t = new Matrix4x4F();
			t.m[12] = x;
			t.m[13] = y;
			t.m[14] = z;
			return t;
		}

		/// <summary>Scales after what this matrix already does.</summary>
		public void Scale(double x, double y, double z)
		{
			double[] s = { x, y, z, 1 };
			for (int i = 0; i < 16; i++) m[i] *= s[i % 4];
		}

		public bool IsIdentity()
		{
			double[] id = Identity.m;
			for (int i = 0; i < 16; i++) if (m[i] != id[i]) return false;
			return true;
		}

		/// <summary>a * b applies a first, then b.</summary>
		public static Matrix4x4F operator *(Matrix4x4F a, Matrix4x4F b)
		{
			Matrix4x4F r = new Matrix4x4F();
			for (int c = 0; c < 4; c++)
				for (int row = 0; row < 4; row++) {
					double sum = 0;
					for (int k = 0; k < 4; k++) sum += b.m[k * 4 + row] * a.m[c * 4 + k];
					r.m[c * 4 + row] = sum;
				}
			return r;
		}

		internal Point3F Apply(Point3F p) => new Point3F(
			m[0] * p.X + m[4] * p.Y + m[8] * p.Z + m[12],
			m[1] * p.X + m[5] * p.Y + m[9] * p.Z + m[13],
			m[2] * p.X + m[6] * p.Y + m[10] * p.Z + m[14]);
	}

	public class Point3FArray : List<Point3F>
	{
		/// <summary>Each point becomes the nearest remaining one to the point before, from start.</summary>
		public void SortByNextNearest(Point3F start)
		{
			List<Point3F> left = new List<Point3F>(this);
			Clear();
			Point3F from = start;
			while (left.Count > 0) {
				int best = 0;
				for (int i = 1; i < left.Count; i++)
					if (Distance2(left[i], from) < Distance2(left[best], from)) best = i;
				from = left[best];
				left.RemoveAt(best);
				Add(from);
			}
		}

		static double Distance2(Point3F a, Point3F b) => (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y);
	}
}
