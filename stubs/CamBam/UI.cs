// Stand-in for the host program's API (CamBam.UI): the main UI, the active view and the 3D display.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CamBam.CAD;
using CamBam.CAM;
using CamBam.Geom;

namespace CamBam.UI
{
	public class CamBamUI
	{
		public static CamBamUI MainUI;

		public Menus Menus { get; } = new Menus();
		public ICADView ActiveView { get; } = new CADView();
		public PropertyGrid ObjectProperties { get; } = new PropertyGrid();

		public CamBamUI() { MainUI = this; }

		/// <summary>Adds the operation to the active drawing's first part and shows it in the property grid.</summary>
		public void InsertMOP(MachineOp op)
		{
			CADFile file = ActiveView.CADFile;
			if (file.Parts.Count == 0) file.Parts.Add(new CAMPart { Name = "Part1" });
			op.Part = file.Parts[0];
			op.CADFile = file;
			if (string.IsNullOrEmpty(op.Name)) op.Name = op.MOPTypeName;
			op.Part.MachineOps.Add(op);
			ObjectProperties.SelectedObject = op;
		}
	}

	public class Menus
	{
		/// <summary>The Machining menu, holding the host's own six operations.</summary>
		public ToolStripMenuItem mnuMachining = new ToolStripMenuItem("Machining");

		public Menus()
		{
			foreach (string name in new[] { "Profile", "Pocket", "Drill", "Engrave", "3D Profile", "Lathe" }) {
				mnuMachining.DropDownItems.Add(name);
			}
		}
	}

	public interface ICADView
	{
		CADFile CADFile { get; set; }
		List<Entity> Selection { get; }
	}

	class CADView : ICADView
	{
		public CADFile CADFile { get; set; } = new CADFile();
		public List<Entity> Selection { get; } = new List<Entity>();
	}

	/// <summary>The 3D view renders nothing here; it records each line strip drawn.</summary>
	public class Display3D
	{
		public float LineWidth;
		public Color LineColor;
		public Matrix4x4F ModelTransform = new Matrix4x4F();
		/// <summary>Each strip's colour and its points after ModelTransform.</summary>
		public List<KeyValuePair<Color, List<Point3F>>> Strips = new List<KeyValuePair<Color, List<Point3F>>>();

		internal void DrawStrip(IEnumerable<Point3F> points) =>
			Strips.Add(new KeyValuePair<Color, List<Point3F>>(LineColor, points.Select(ModelTransform.Apply).ToList()));
	}
}
