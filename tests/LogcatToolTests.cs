/*
 * Tests drive the Logcat plug-in end to end on the GTK main loop, playing the host by calling
 * Connect and Disconnect on the shared connection manager. Each test creates a fresh LogcatTool,
 * appends log lines to its own temporary file named by ADB_DEVICE_LOG, then pumps pending GTK
 * events until the window shows the expected rows or status. Widgets are found by walking the
 * Logcat window's widget tree by type, and tool buttons are pressed by emitting their clicked
 * signal. Dispose undoes the static shared state (connection and top-level windows) and deletes
 * the log, so no test sees another's device or windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Gtk;
using Logcat;
using Sdp;
using Xunit;

namespace Logcat.Tests
{
	/// <summary>
	/// Each test plays the host through the Sdp stand-in, with stubs/adb (on PATH) as the device,
	/// and drives the real Logcat window.
	/// </summary>
	public class LogcatToolTests : IDisposable
	{
		/// <summary>
		/// These are this test process's own pid and name, since GetProcessByID looks processes up
		/// on this machine; a line carrying this pid then shows AppName in the Application column.
		/// </summary>
		static readonly int Pid = System.Diagnostics.Process.GetCurrentProcess ().Id;
		static readonly string AppName = System.Diagnostics.Process.GetCurrentProcess ().ProcessName;
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own temporary device
		/// log.
		/// </summary>
		string m_log = Path.GetTempFileName ();
		IToolPlugin m_tool;

		/// <summary>
		/// GTK must be initialised once before any widget is made, and the static constructor runs
		/// before the first instance.
		/// </summary>
		static LogcatToolTests ()
		{
			Application.Init ();
		}

		public LogcatToolTests ()
		{
			// Set in this process's environment before the tool exists, so adb processes the
			// plug-in starts later inherit it and use this test's log.
			Environment.SetEnvironmentVariable ("ADB_DEVICE_LOG", m_log);
			m_tool = new LogcatTool ();
		}

		public void Dispose ()
		{
			// Disconnect raises the disconnect event even with no device, so it is called only
			// when connected; a device left connected in the static SdpApp would carry into the
			// next test.
			if (SdpApp.ConnectionManager.IsConnected ())
				SdpApp.ConnectionManager.Disconnect ();
			foreach (Window window in Window.ListToplevels ().OfType<TopLevelWindow> ())
				window.Destroy ();
			// With a condition that is never true, Pump runs the loop for the full 100 ms, letting
			// destroy and disconnect handlers finish before the log file is deleted.
			Pump (() => false, 100);
			File.Delete (m_log);
		}

		/// <summary>
		/// Runs pending events in 10 ms rounds until done returns true or the timeout passes; done
		/// is checked first, so an already true condition returns at once. It reports no timeout,
		/// so callers assert afterwards, and Pump(() =&gt; false, 1000) simply runs events for
		/// about a second.
		/// </summary>
		static void Pump (Func<bool> done, int timeoutMs = 5000)
		{
			DateTime end = DateTime.Now.AddMilliseconds (timeoutMs);
			while (!done () && DateTime.Now < end) {
				while (Application.EventsPending ())
					Application.RunIteration ();
				Thread.Sleep (10);
			}
		}

		static Window LogcatWindow ()
		{
			// Single throws on zero or several Logcat windows, so every lookup also checks that
			// only one is open.
			return Window.ListToplevels ().Single (w => w.Title == "Logcat");
		}

		/// <summary>
		/// Walks depth-first with each parent before its children, so Find returns the first match
		/// in that order.
		/// </summary>
		static IEnumerable<Widget> All (Widget widget)
		{
			yield return widget;
			if (widget is Container)
				foreach (Widget child in ((Container)widget).Children)
					foreach (Widget descendant in All (child))
						yield return descendant;
		}

		static T Find<T> (Func<T, bool> match = null) where T : Widget
		{
			return All (LogcatWindow ()).OfType<T> ().First (w => match == null || match (w));
		}

		static string Status ()
		{
			// The status text is the label whose parent is a StatusBox, the one StatusBox packs at
			// its end.
			return Find<Label> (l => l.Parent is StatusBox).Text;
		}

		static void Click (string tooltip)
		{
			// Emitting clicked runs the button's handlers as a press would, without pointer
			// events.
			GLib.Signal.Emit (Find<ToolButton> (b => b.TooltipText == tooltip), "clicked");
		}

		/// <summary>
		/// The rows that the table shows, each with the colour of its level last.
		/// </summary>
		static List<string[]> Rows ()
		{
			// The model is null until the plug-in sets one, which yields no rows; all eight
			// columns are read as strings.
			Gtk.TreeModel model = Find<TreeView> ().Model;
			List<string[]> rows = new List<string[]> ();
			TreeIter iter;
			if (model != null && model.GetIterFirst (out iter)) {
				do {
					rows.Add (Enumerable.Range (0, 8).Select (i => (string)model.GetValue (iter, i)).ToArray ());
				} while (model.IterNext (ref iter));
			}
			return rows;
		}

		/// <summary>
		/// Whether an adb logcat of the stand-in device follows the given log.
		/// </summary>
		static bool Following (string log)
		{
			// Looks through each /proc entry's command line for the log path; entries that vanish
			// or can't be read count as no match.
			return Directory.GetDirectories ("/proc").Any (dir => {
				try {
					return File.ReadAllText (dir + "/cmdline").Contains (log);
				} catch (Exception) {
					return false;
				}
			});
		}

		static string Levels ()
		{
			return string.Concat (Rows ().Select (r => r [0]));
		}

		static string Line (string level, string text)
		{
			// With pid 4242, Line("E", "boom") gives "12-13 10:20:30.456  4242  4242 E
			// ActivityManager: boom", which the table splits into time, PID, TID, level, tag and
			// text.
			return "12-13 10:20:30.456  " + Pid + "  " + Pid + " " + level + " ActivityManager: " + text;
		}

		void Append (params string[] lines)
		{
			// The trailing newline leaves the last appended line complete.
			File.AppendAllText (m_log, string.Join ("\n", lines) + "\n");
		}

		void LaunchAndConnect ()
		{
			m_tool.Launch ();
			SdpApp.ConnectionManager.Connect (new Device ("emulator-5554"));
			// The plug-in empties the device log as it connects, without waiting for adb.
			Pump (() => false, 1000);
		}

		[Fact]
		public void LaunchWithoutDeviceOpensOneWindowThatAsksToConnect ()
		{
			m_tool.Launch ();
			Pump (() => Find<TreeView> ().Columns.Length == 7);
			Window window = LogcatWindow ();
			Assert.Equal (new[] { "Level", "Time", "PID", "TID", "Application", "Tag", "Text" },
				Find<TreeView> ().Columns.Select (c => c.Title));
			Assert.Equal ("Please connect to a device to use Logcat", Status ());

			m_tool.Launch ();
			// A second Launch reuses the open window; only after it is destroyed does Launch build
			// a new one.
			Assert.Same (window, LogcatWindow ());

			window.Destroy ();
			m_tool.Launch ();
			Assert.NotSame (window, LogcatWindow ());
		}

		[Fact]
		public void ConnectedDeviceLogArrivesAsColouredRows ()
		{
			LaunchAndConnect ();
			Append (Line ("E", "boom"), "--------- beginning of main", Line ("I", "started"));
			// The beginning-of-main separator gives no row, so three lines yield two rows.
			Pump (() => Rows ().Count >= 2);
			Assert.Equal (new[] {
				new[] { "E", "12-13 10:20:30.456", Pid + "", Pid + "", AppName, "ActivityManager", "boom", "red" },
				new[] { "I", "12-13 10:20:30.456", Pid + "", Pid + "", AppName, "ActivityManager", "started", "#32cd32" }
			}, Rows ());
		}

		[Fact]
		public void DisconnectStopsTheStreamAndAsksToConnectAgain ()
		{
			LaunchAndConnect ();
			Append (Line ("D", "before"));
			Pump (() => Rows ().Count == 1);
			SdpApp.ConnectionManager.Disconnect ();
			Append (Line ("D", "after"));
			// The fixed wait gives a reader still running time to show "after"; only "before" may
			// remain.
			Pump (() => false, 1500);
			Assert.Equal ("before", Rows ().Single () [6]);
			Assert.Equal ("Please connect to a device to use Logcat", Status ());

			// Closing the window while connected stops adb logcat too.
			SdpApp.ConnectionManager.Connect (new Device ("emulator-5554"));
			Pump (() => Following (m_log));
			Assert.True (Following (m_log));
			LogcatWindow ().Destroy ();
			// Checked right after Destroy without pumping, so adb logcat must stop during the
			// destroy itself.
			Assert.False (Following (m_log));
		}

		[Fact]
		public void LevelAndTextFiltersKeepOnlyMatchingRows ()
		{
			LaunchAndConnect ();
			Append ("VDIWEFA".Select (c => Line (c + "", "message " + c)).ToArray ());
			Pump (() => Rows ().Count == 7);
			ComboBox comboBox = Find<ComboBox> ();
			// Entry n keeps the levels from position n of "VDIWEFA" on, so entry 2 (I) keeps IWEFA
			// and A stays in every set.
			string[] kept = { "VDIWEFA", "DIWEFA", "IWEFA", "WEFA", "EFA", "FA" };
			for (int level = 0; level < kept.Length; level++) {
				comboBox.Active = level;
				Assert.Equal (kept [level], Levels ());
			}

			comboBox.Active = 0;
			// "MESSAGE w" matches only "message W", so text matching ignores case.
			Find<DefaultStateEntry> ().Text = "MESSAGE w";
			Assert.Equal ("W", Levels ());
		}

		[Fact]
		public void ClearEmptiesTheTableAndTheDeviceLog ()
		{
			LaunchAndConnect ();
			Append (Line ("I", "one"));
			Pump (() => Rows ().Count == 1);
			Click ("Clear");
			Pump (() => Rows ().Count == 0 && new FileInfo (m_log).Length == 0);
			Assert.Empty (Rows ());
			Assert.Equal (0, new FileInfo (m_log).Length);
		}

		[Fact]
		public void NewRowsScrollToTheEndUntilScrollLockIsToggled ()
		{
			LaunchAndConnect ();
			Adjustment adjustment = Find<ScrolledWindow> ().Vadjustment;
			// True when the content is taller than the page and the scroll value lies within 1 of
			// the last page's start.
			Func<bool> atEnd = () => adjustment.Upper > adjustment.PageSize &&
				adjustment.Value >= adjustment.Upper - adjustment.PageSize - 1;
			Append (Enumerable.Range (0, 100).Select (i => Line ("I", "row " + i)).ToArray ());
			Pump (() => Rows ().Count == 100 && atEnd ());
			Assert.True (atEnd ());

			Find<ToggleToolButton> ().Active = true;
			Append (Enumerable.Range (100, 100).Select (i => Line ("I", "row " + i)).ToArray ());
			Pump (() => Rows ().Count == 200);
			// The extra wait lets any pending scroll run before checking that the view stayed put.
			Pump (() => false, 300);
			Assert.False (atEnd ());
		}

		[Fact]
		public void SaveWritesTheHeaderAndALineForEachRow ()
		{
			LaunchAndConnect ();
			Append (Line ("W", "saved"));
			Pump (() => Rows ().Count == 1);
			string file = m_log + ".csv";
			bool named = false;
			// The chooser checks the name before it answers, so Save is pressed until it closes.
			GLib.Timeout.Add (100, delegate {
				FileChooserDialog dialog = Window.ListToplevels ().OfType<FileChooserDialog> ().FirstOrDefault ();
				if (dialog != null && !named) {
					dialog.SetCurrentFolder (Path.GetDirectoryName (file));
					dialog.CurrentName = Path.GetFileName (file);
					named = true;
				} else if (dialog != null)
					dialog.Respond (ResponseType.Accept);
				// Keeps the timeout alive while no dialog has appeared yet or one is still open,
				// and stops once the named dialog has closed.
				return dialog != null || !named;
			});
			// The chooser runs modally inside Click, so the timeout answers it and the file exists
			// once Click returns.
			Click ("Save");
			try {
				Assert.Equal (new[] {
					"Level,Time,PID,TID,Application,Tag,Text,",
					"W, 12-13 10:20:30.456, " + Pid + ", " + Pid + ", " + AppName + ", ActivityManager, saved, "
				}, File.ReadAllLines (file));
			} finally {
				File.Delete (file);
			}
		}

		[Fact]
		public void ADBCommandGivesAdbsOutputOrFalseWhereAdbCannotStart ()
		{
			Append (Line ("I", "one"), Line ("E", "two"));
			string output;
			Assert.True (LogcatTool.ADBCommand ("-s emulator-5554 logcat -d", out output, 4096));
			Assert.Equal (Line ("I", "one") + "\n" + Line ("E", "two") + "\n", output);

			string path = Environment.GetEnvironmentVariable ("PATH");
			// With PATH set to a directory that doesn't exist adb can't be found; the finally
			// restores it for the tests that follow.
			Environment.SetEnvironmentVariable ("PATH", Path.GetTempPath () + "no-adb");
			try {
				Assert.False (LogcatTool.ADBCommand ("-s emulator-5554 logcat -d", out output, 4096));
			} finally {
				Environment.SetEnvironmentVariable ("PATH", path);
			}
		}
	}
}
