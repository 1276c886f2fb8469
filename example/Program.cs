// An example host: does the profiler host's part for the Logcat plug-in and no more. It creates
// the plug-in once, launches it, and connects or disconnects the device whose serial is given on
// the command line, through the Sdp stand-in.
using System;
using Gtk;
using Sdp;

namespace Logcat.Example
{
	static class Program
	{
		// The host's dark look: the plug-in draws white and yellow text and white icons.
		const string DarkLook = @"
style ""dark"" {
	bg[NORMAL] = ""#3c3f41""
	bg[PRELIGHT] = ""#4e5254""
	bg[ACTIVE] = ""#2b2b2b""
	bg[SELECTED] = ""#2f65ca""
	base[NORMAL] = ""#2b2b2b""
	base[SELECTED] = ""#2f65ca""
	fg[NORMAL] = ""#ffffff""
	fg[PRELIGHT] = ""#ffffff""
	fg[ACTIVE] = ""#ffffff""
	text[NORMAL] = ""#ffffff""
}
widget_class ""*"" style ""dark""
";

		static void Main (string[] args)
		{
			Application.Init ();
			Rc.ParseString (DarkLook);
			IToolPlugin plugin = new Logcat.LogcatTool ();

			Window window = new Window ("Host");
			HBox box = new HBox (false, 6);
			box.BorderWidth = 6;
			Button launchButton = new Button (plugin.Name);
			launchButton.Clicked += delegate {
				plugin.Launch ();
			};
			box.PackStart (launchButton, false, false, 0);
			ToggleButton connectButton = new ToggleButton ("Connect " + args [0]);
			connectButton.Toggled += delegate {
				if (connectButton.Active)
					SdpApp.ConnectionManager.Connect (new Device (args [0]));
				else
					SdpApp.ConnectionManager.Disconnect ();
			};
			box.PackStart (connectButton, false, false, 0);
			window.Add (box);
			window.DeleteEvent += delegate {
				// Disconnecting stops the plug-in's adb logcat before the host quits.
				connectButton.Active = false;
				Application.Quit ();
			};
			window.ShowAll ();
			Application.Run ();
		}
	}
}
