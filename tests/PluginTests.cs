using System.Windows.Forms;
using CamBam.CAD;
using CamBam.UI;
using ThreadingMOP;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
	[Fact]
	public void InitPlugin_AddsThreadMillAtIndexSixAndRegistersForSaving()
	{
		CADFile.ExtraTypes = null;
		CamBamUI ui = new CamBamUI();
		ThreadingMOPPlugin.InitPlugin(ui);
		ToolStripItem item = ui.Menus.mnuMachining.DropDownItems[6];
		Assert.Equal("Thread Mill", item.Text);
		Assert.NotNull(item.Image);
		Assert.Contains(typeof(MOPThreading), CADFile.ExtraTypes);
	}
}
