using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using CamBam.CAD;
using CamBam.CAM;
using CamBam.UI;
using System.Xml.Serialization;
using System.IO;

namespace ThreadingMOP
{
    ///<summary>
    ///Plugin class for threading MOP
    ///</summary>
    public class ThreadingMOPPlugin
    {
        /// <summary>
        /// Keeps the UI reference because the menu click handler is static and needs the active
        /// view later.
        /// </summary>
        private static CamBamUI _cbui;
        /// <summary>
        /// This static method is called by CamBam after the plugin assembly
        /// is loaded.  A reference to the instance of the CamBamUI class
        /// is passed as a parameter.
        /// </summary>
        public static void InitPlugin(CamBamUI ui)
        {
            _cbui = ui;
            ToolStripMenuItem mnui = new ToolStripMenuItem();
            mnui.Text = "Thread Mill";
            mnui.Click += new System.EventHandler(ThreadingMOP_Click);
            // Inserts at index 6 of the Machining menu, so that menu must already hold at least
            // six items.
            ui.Menus.mnuMachining.DropDownItems.Insert(6, mnui);
            mnui.Image = Resource1.cam_threading1;

            //This allows the threading MOP to be serialized
            if (CADFile.ExtraTypes == null)
            {
                // ExtraTypes can be null when no other plugin has registered a type, so it is
                // created before adding.
                CADFile.ExtraTypes = new List<System.Type>();
            }
            CADFile.ExtraTypes.Add(typeof(MOPThreading));

            //This is important because this static code runs when CamBam starts, this will eliminate the several
            //second delay when the tool is first used.
            MOPThreading m = new MOPThreading();
            XmlSerializer ser = new XmlSerializer(typeof(MOPThreading));
            System.IO.MemoryStream memStream = new System.IO.MemoryStream();

            // Serializing a throwaway instance builds the serializer up front, so the first real
            // use avoids the delay.
            ser.Serialize(memStream, m);
        }
        /// <summary>
        /// Called when Thread Mill is clicked in the menu.  This will
        /// in turn insert a threading MOP for the current selection.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void ThreadingMOP_Click(object sender, System.EventArgs e)
        {
            // Stops here when nothing is selected, so no operation is created without geometry.
            if (!PolylineUtils.ConfirmSelected(_cbui.ActiveView))
            {
                return;
            }

            MOPThreading m = new MOPThreading(_cbui.ActiveView.CADFile, _cbui.ActiveView.Selection);
            _cbui.InsertMOP(m);
        }
    }
}
