using System.Drawing;

namespace ThreadingMOP
{
	/// <summary>
	/// The operation's icons: cam_threading0 (inactive) and cam_threading1 (active), read from the
	/// PNGs embedded in this assembly (blank placeholders).
	/// </summary>
	internal static class Resource1
	{
		internal static Bitmap cam_threading0 => Load("cam_threading0");
		internal static Bitmap cam_threading1 => Load("cam_threading1");

		static Bitmap Load(string name) =>
			new Bitmap(typeof(Resource1).Assembly.GetManifestResourceStream(name));
	}
}
