// Does the host's part for the plug-in: load it, open a drawing, click Machining > Thread Mill,
// set properties as the property grid does and print the drawing's G-code.
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using CamBam.CAD;
using CamBam.CAM;
using CamBam.UI;
using ThreadingMOP;

static class Program
{
	static void Main(string[] args)
	{
		CamBamUI ui = new CamBamUI();
		ThreadingMOPPlugin.InitPlugin(ui);
		ui.ActiveView.CADFile = CADFile.Load(args[0]);
		ui.ActiveView.Selection.AddRange(ui.ActiveView.CADFile.Shapes);
		ui.Menus.mnuMachining.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "Thread Mill").PerformClick();
		MachineOp op = ui.ActiveView.CADFile.Parts.SelectMany(p => p.MachineOps).LastOrDefault();
		if (op == null) return;
		foreach (string setting in args.Skip(1)) {
			string[] nameValue = setting.Split(new[] { '=' }, 2);
			PropertyDescriptor property = TypeDescriptor.GetProperties(op)[nameValue[0]];
			property.SetValue(op, property.Converter.ConvertFromString(nameValue[1]));
			op.PropertyChanged(nameValue[0], property.GetValue(op));
		}
		Console.Write(MachineOpToGCode.Write(ui.ActiveView.CADFile));
	}
}
