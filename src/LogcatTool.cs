/*
 * Streams the connected device's log through "adb logcat -v threadtime", parses each line into a
 * colored row, and shows the rows in a GTK window that can filter by priority and text, clear,
 * scroll-lock and export to CSV. LogcatTool owns the adb process and a poll thread. Process output
 * callbacks parse lines into nodes in a locked shared list, and every 500 ms the poll thread hands
 * that list to LogcatView.AddTreeNodes, which moves the work onto the GTK thread with
 * Application.Invoke. Launch and the device connect and disconnect events all go through
 * InvalidateUI, which restarts or stops logcat. LogcatView raises events back for clear, scroll
 * lock and window close.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using System.Text.RegularExpressions;
using Sdp;
using Gtk;

namespace Logcat
{
	public class LogcatTool : IToolPlugin
	{
		/// <summary>
		/// In milliseconds (60 s). ADBCommand waits this long for adb to exit.
		/// </summary>
		public const int PROCESS_TIMEOUT_DEFAULT = 60000;
		LogcatView m_view;
		System.Diagnostics.Process m_logCatProcess;
		Thread m_pollThread;
		/// <summary>
		/// StopLogcat sets this and PollThread checks it on each pass. StartLogcat resets it to
		/// false before it starts a new thread.
		/// </summary>
		bool m_pollThreadStop = false;
		/// <summary>
		/// Filled by the process output callback and drained by PollThread. Both lock the list
		/// itself.
		/// </summary>
		List<Sdp.TreeNode> m_treeNodeBuffer = new List<Sdp.TreeNode> ();

		/// <summary>
		/// Both acknowledgements call InvalidateUI, so the window follows connect and disconnect
		/// while it is open.
		/// </summary>
		public LogcatTool ()
		{
			SdpApp.EventsManager.DeviceEvents.ClientConnectACK += 
				new EventHandler (deviceEvents_ClientConnectACK);
			SdpApp.EventsManager.DeviceEvents.ClientDisconnectACK += 
				new EventHandler (deviceEvents_ClientDisconnectACK);
		}

		/// <summary>
		/// The first call builds the view and wires its events. Later calls raise the existing
		/// window. Either way, InvalidateUI then restarts logcat if a device is connected.
		/// </summary>
		public void Launch ()
		{
			if (m_view == null) {
				// Create UI
				m_view = new LogcatView ();
				m_view.ClearButtonClicked += new EventHandler (m_view_ClearButtonClicked);
				m_view.ScrollLockButtonToggled += new EventHandler (m_view_ScrollLockButtonToggled);
				PopulateView ();
				m_view.WindowClosed += new EventHandler (m_view_WindowClosed);
			} else
				m_view.Present ();

			InvalidateUI ();
		}

		public string Name
		{
			get
			{
				return "Logcat";
			}
		}

		/// <summary>
		/// Does nothing while no window is open. When connected, it clears the device log and
		/// starts streaming. Otherwise it stops streaming and shows an error status with duration
		/// 0.
		/// </summary>
		void InvalidateUI ()
		{
			if (m_view != null) {
				if (SdpApp.ConnectionManager.IsConnected ()) {
					m_view.SetStatus (StatusType.Other, "Device is connected");
					ClearLogcat ();
					StartLogcat ();
				} else {
					StopLogcat ();
					m_view.SetStatus (StatusType.Error, "Please connect to a device to use Logcat",
					                  0);
				}
			}
		}

		/// <summary>
		/// Wraps the value in double quotes and backslash-escapes inner quotes, so a device name
		/// with spaces stays one argument. Example: ab"c becomes "ab\"c". Null gives "".
		/// </summary>
		static string QuoteArgument (string value)
		{
			return "\"" + (value ?? "").Replace ("\"", "\\\"") + "\"";
		}

		/// <summary>
		/// Stopping first keeps at most one adb logcat process and one poll thread alive. Clearing
		/// the device buffer means only new lines are shown. With no device, nothing is started.
		/// </summary>
		void StartLogcat ()
		{
			StopLogcat ();
			ClearLogcat ();
			m_pollThreadStop = false;

			Device device = SdpApp.ConnectionManager.GetConnectedDevice ();
			if (device != null) {
				ProcessStartInfo startInfo = new ProcessStartInfo ();
				startInfo.UseShellExecute = false;
				startInfo.CreateNoWindow = true;
				startInfo.RedirectStandardOutput = true;
				startInfo.RedirectStandardError = true;
				startInfo.FileName = "adb";
				// The threadtime layout is date, time, PID, TID, priority letter, tag and message.
				// The regex in m_logCatProcess_OutputDataReceived expects exactly this layout.
				startInfo.Arguments = "-s " + QuoteArgument (device.GetName ()) + " logcat -v threadtime";

				m_logCatProcess = new System.Diagnostics.Process ();
				m_logCatProcess.StartInfo = startInfo;
				m_logCatProcess.OutputDataReceived += 
					new DataReceivedEventHandler (m_logCatProcess_OutputDataReceived);
				m_logCatProcess.Start ();
				// Must follow Start. It begins asynchronous reading, and OutputDataReceived is
				// then raised once per output line on a background thread.
				m_logCatProcess.BeginOutputReadLine ();

				// Poll the logcat for changes using a thread to prevent UI from locking
				m_pollThread = new Thread (PollThread);
				// The thread runs until m_pollThreadStop is set or m_view becomes null.
				m_pollThread.Start ();
			}
		}

		/// <summary>
		/// Runs "adb logcat -c" for the connected device, which empties the device's log buffer. No
		/// output is read.
		/// </summary>
		void ClearLogcat ()
		{
			Device device = SdpApp.ConnectionManager.GetConnectedDevice ();
			if (device != null) {
				ProcessStartInfo startInfo = new ProcessStartInfo ();
				startInfo.UseShellExecute = false;
				startInfo.CreateNoWindow = true;
				startInfo.FileName = "adb";
				startInfo.Arguments = "-s " + QuoteArgument (device.GetName ()) + " logcat -c";

				System.Diagnostics.Process process = new System.Diagnostics.Process ();
				process.StartInfo = startInfo;
				process.Start ();
				// Releases the handle without waiting; adb goes on clearing the log.
				process.Close ();
			}
		}

		/// <summary>
		/// The handler is removed before the kill so no further lines are buffered. The poll thread
		/// is stopped only when a process existed, and Join can wait up to one 500 ms sleep plus a
		/// final flush.
		/// </summary>
		void StopLogcat ()
		{
			if (m_logCatProcess != null) {
				m_logCatProcess.OutputDataReceived -= 
					new DataReceivedEventHandler (m_logCatProcess_OutputDataReceived);
				if (m_logCatProcess.HasExited == false) {
					m_logCatProcess.Kill ();
					m_logCatProcess.WaitForExit ();
				}
				m_logCatProcess.Close ();
				m_logCatProcess = null;

				if (m_pollThread != null) {
					m_pollThreadStop = true;
					m_pollThread.Join ();
				}
			}
		}

		#region View

		/// <summary>
		/// The model has eight string columns: seven visible ones, plus index 7 holding the color
		/// name. Every column uses index 7 as its foreground, so a row whose level is "e" is drawn
		/// entirely in red.
		/// </summary>
		void PopulateView ()
		{
			// Initialize Tree View
			Sdp.TreeModel model = new Sdp.TreeModel (new Type[] {
				typeof(string), typeof(string), typeof(string), typeof(string), typeof(string),
				typeof(string), typeof(string), typeof(string)
			});
			// Add columns to tree view. The 'modelIndex' param should correspond to
			// the index of the column which is added to the tree view model.

			m_view.AddTextColumn ("Level", 0, 7);
			m_view.AddTextColumn ("Time", 1, 7);
			m_view.AddTextColumn ("PID", 2, 7);
			m_view.AddTextColumn ("TID", 3, 7);
			m_view.AddTextColumn ("Application", 4, 7);
			m_view.AddTextColumn ("Tag", 5, 7);
			m_view.AddTextColumn ("Text", 6, 7);
			m_view.Model = model;

		}

		/// <summary>
		/// Perform a ADB command
		/// </summary>
		///
		/// <param id="arguments">a string containing the arguments to the 'adb' application</param>
		/// <param id="output">a string representing the commands output</param>
		/// <param id="outputBytes">the number of bytes to read from the output</param>
		/// <returns>boolean representing success of the command</returns>
		public static bool ADBCommand (string arguments, out string output, int outputBytes)
		{
			// Runs adb synchronously. Up to outputBytes characters of stdout are read before
			// waiting, then the call waits up to PROCESS_TIMEOUT_DEFAULT. It returns true only if
			// adb started and exited in time. With outputBytes of 0 or less, stdout is not
			// redirected and output stays null.
			ProcessStartInfo processStartInfo = new ProcessStartInfo ();
			System.Diagnostics.Process process = new System.Diagnostics.Process ();
			bool retValue = false;
			
			output = null;

			processStartInfo.FileName = "adb";
			processStartInfo.Arguments = arguments;
			processStartInfo.WorkingDirectory = "";
			processStartInfo.CreateNoWindow = true;
			processStartInfo.UseShellExecute = false;
			if (outputBytes > 0)
				processStartInfo.RedirectStandardOutput = true;
			process.StartInfo = processStartInfo;
			try {
				if (process.Start () == true) {
					if (outputBytes > 0) {
						char[] charBuffer = new char[outputBytes];
						// Reads until outputBytes characters or the end of the output. The string
						// holds only the characters read.
						int charsRead = process.StandardOutput.ReadBlock (charBuffer, 0, outputBytes);
						output = new string (charBuffer, 0, charsRead);
					}
					// On timeout WaitForExit returns false and the process is not killed here; the
					// method then returns false.
					if (process.WaitForExit (PROCESS_TIMEOUT_DEFAULT)) {
						retValue = true;
					}
				}
			} catch (System.ComponentModel.Win32Exception) {
				// Start throws Win32Exception when adb cannot be launched, for example when it is
				// not on the path. That case returns false.
				retValue = false;
			} finally {
				process.Close ();
			}
			return retValue;
		}

		void m_view_WindowClosed (object o, EventArgs e)
		{
			// Stops adb logcat and joins the poll thread before m_view becomes null, so no lines
			// pile up in the buffer while the window is closed. The next Launch then builds a new
			// window and starts logcat again if a device is connected.
			StopLogcat ();
			m_view.WindowClosed -= new EventHandler (m_view_WindowClosed);
			m_view = null;
		}
		#endregion

		/// <summary>
		/// Re-evaluates the window state so streaming starts for the newly connected device.
		/// </summary>
		void deviceEvents_ClientConnectACK (object sender, EventArgs args)
		{
			InvalidateUI ();
		}

		/// <summary>
		/// Stops streaming and shows the connect prompt.
		/// </summary>
		void deviceEvents_ClientDisconnectACK (object sender, EventArgs args)
		{
			InvalidateUI ();
		}

		/// <summary>
		/// Every 500 ms, copies the buffer to the view and empties it while holding the lock. The
		/// ToArray copy is needed because AddTreeNodes loops over the nodes later on the GTK
		/// thread, after the list has already been cleared here.
		/// </summary>
		void PollThread ()
		{
			while (m_pollThreadStop == false && m_view != null) {
				Thread.Sleep (500);

				lock (m_treeNodeBuffer) {
					if (m_treeNodeBuffer.Count > 0) {
						// m_view can become null between the loop check and this point when the
						// window closes.
						if (m_view != null)
							m_view.AddTreeNodes (m_treeNodeBuffer.ToArray ());
						m_treeNodeBuffer.Clear ();
					}
				}
			}
		}

		/// <summary>
		/// Called once per adb output line; a null Data at end of stream is skipped. Example:
		/// "01-02 10:20:30.456  1234  1250 E Foo: boom" gives time "01-02 10:20:30.456", pid 1234,
		/// tid 1250, level E, tag Foo and text "boom". Lines that do not match are dropped, such as
		/// headers or tags with dots or hyphens, which \w+ rejects.
		/// </summary>
		void m_logCatProcess_OutputDataReceived (object sender, DataReceivedEventArgs e)
		{
			if (!string.IsNullOrEmpty (e.Data)) {
				// remove repetitive/bad data in Logcat
				string patternForLogcat =
					@"(\d+-\d+\s\d+:\d+:\d+.\d+)\s+(\d+)\s+(\d+)\s+(\w)\s+(\w+)\s*:\s+(.*)";

				Regex regexForLogcat = new Regex (patternForLogcat);
				Match m = regexForLogcat.Match (e.Data);


				if (m.Success) {
					string time = m.Groups [1].ToString ();
					string pid = m.Groups [2].ToString ();
					string tid = m.Groups [3].ToString ();
					string level = m.Groups [4].ToString ();
					string tag = m.Groups [5].ToString ();
					string text = m.Groups [6].ToString ();

					string color = "";

					// Matching is case-insensitive. Example: "I" becomes "#32cd32". Letters
					// outside e, w, i, d and v fall to white.
					switch (level.ToLower ()) {
					case "e":
						color = "red";
						break;
					case "w":
						color = "orange";
						break;
					case "i":
						color = "#32cd32";
						break;
					case "d":
						color = "cyan";
						break;
					case "v":
						color = "white";
						break;
					default:
						color = "white";
						break;
					}

					string appName = null;
					// Group 2 holds digits only, so Parse sees a numeric string. appName stays
					// null when no process is known, and its cell is then empty.
					Process process = 
					SdpApp.ConnectionManager.GetProcessByID (uint.Parse (pid));
				
					if (process != null) {
						appName = process.GetProperties ().name;
					}

					// Create TreeNode from logcat info
					Sdp.TreeNode node = new Sdp.TreeNode ();
					// The order must match the model indices in PopulateView: level 0, time 1, pid
					// 2, tid 3, app 4, tag 5, text 6 and color 7.
					node.Values = new object[] {
						level, time, pid, tid, appName, tag, text, color
					};
	
					// Buffer TreeNodes for Polling Thread 
					lock (m_treeNodeBuffer) {
						m_treeNodeBuffer.Add (node);
					}
				}
			}
		}

		/// <summary>
		/// Flips the view flag. ScrollToEnd scrolls to new rows only while the flag is true, and it
		/// starts true.
		/// </summary>
		void m_view_ScrollLockButtonToggled (object sender, EventArgs e)
		{
			m_view.ScrollLocked = !m_view.ScrollLocked;
		}

		/// <summary>
		/// Empties both the window's rows and the device buffer, so cleared lines do not come back.
		/// </summary>
		void m_view_ClearButtonClicked (object sender, EventArgs e)
		{
			m_view.ClearTreeNodes ();
			ClearLogcat ();
		}
	}

	/// <summary>
	/// Builds the window: a description pane on top, then a toolbar and a tree view over a
	/// TreeModelFilter over a TreeStore. Members called from other threads marshal onto the GTK
	/// thread with Application.Invoke.
	/// </summary>
	internal class LogcatView
	{
		/// <summary>
		/// Raised from the window's Destroyed handler. LogcatTool uses it to stop logcat.
		/// </summary>
		public EventHandler WindowClosed;
		public event EventHandler ClearButtonClicked;
		public event EventHandler ScrollLockButtonToggled;
		TopLevelWindow m_mainWindow;
		List<TreeViewColumn> m_columns = new List<TreeViewColumn> ();

		// filtering with priorities (priorities explained http://tools.android.com/tips/filtering-logcat)
		Gtk.TreeStore m_logCatViewModel;
		Gtk.ComboBox m_comboBoxLoggingLevel;
		Gtk.TreeModelFilter m_logCatViewModelLoggingLevelFilter;
		private LoggingLevel m_selectedLoggingLevel;

		/// <summary>
		/// The values run 1 to 6 in combo order, and the names double as combo text.
		/// m_comboBoxLoggingLevel_Changed parses that text back with Enum.Parse, so names and combo
		/// items must stay in step.
		/// </summary>
		private enum LoggingLevel
		{
			verbose = 1,
			debug = 2,
			info = 3,
			warning = 4,
			error = 5,
			assert = 6
		}
		private Sdp.StatusBox m_statusBox;
		private TreeView m_treeView;
		private ScrolledWindow GtkScrolledWindow;
		private Sdp.DefaultStateEntry m_filterEntry;

		public LogcatView ()
		{
			// Starts true, so new rows scroll into view until the toggle is used.
			ScrollLocked = true;
			AccelGroup accel = new AccelGroup ();
			m_mainWindow = new TopLevelWindow (null);
			m_mainWindow.WindowPosition = WindowPosition.Mouse;
			m_mainWindow.Resize (800, 600);
			m_mainWindow.Title = "Logcat";
			m_mainWindow.Icon = Gdk.Pixbuf.LoadFromResource ("Logcat.Resources.SnapdragonIcon.png");
			m_mainWindow.AddAccelGroup (accel);
			
			m_mainWindow.Destroyed += delegate(object sender, EventArgs e) {
				if (WindowClosed != null)
					WindowClosed (this, EventArgs.Empty);
			};
			// use a vertical paned to show the description on the top and the main content on the bottom
			VPaned vPaned = new VPaned ();
			vPaned.Position = 140;
			m_mainWindow.Add (vPaned);
			
			// show all descriptions at the top of the logcat window
			// add a vertical box into the top of the vertical paned
			VBox topContentContainer = new VBox ();
			
			AddDescription ("<span color=\"yellow\"><b>Logcat</b> is an Android command line " +
			                "tool that dumps a log of system messages.  These messages include " +
			                "status, debugging, and stack traces when the device throws an error." +
			                "  The messages have a tag to indicate which process generated them.</span>",
			                topContentContainer);
			
			AddDescription ("<span color=\"yellow\">" + 
				"Log messages have priorities ordered from lowest to highest: Verbose, Debug, Info, Warning, Error, Fatal, and Silent.  " +
			                "These priorites are used to color code the messages. " +
			                "Use the combo box to filter based on priority." +
			                "</span>", topContentContainer);
			AddDescription ("<span color=\"yellow\">" +
			                "You can save the logcat to a file, scroll lock the " +
			                "logcat, and clear the logcat, " +
			                "</span>", topContentContainer);

			vPaned.Add1 (topContentContainer);
			VBox mainContentContainer = new VBox ();
			mainContentContainer.PackStart (vPaned, false, false, 0);
			vPaned.Add2 (mainContentContainer);
			
			// show a Gtk ToolBar on the main content area
			Toolbar toolbar = new Toolbar ();
			toolbar.ToolbarStyle = ToolbarStyle.BothHoriz;
			mainContentContainer.PackStart (toolbar, false, false, 0);


			
			m_comboBoxLoggingLevel = Gtk.ComboBox.NewText ();
			m_comboBoxLoggingLevel.Name = "LogCatComboBox";
			// set the initial selection to the first item (verbose)
			m_comboBoxLoggingLevel.Active = ((int)LoggingLevel.verbose) - 1;
			// Draws the item text white while the combo is enabled and grey when it is disabled.
			m_comboBoxLoggingLevel.SetCellDataFunc (m_comboBoxLoggingLevel.Cells [0], 
				delegate(CellLayout cellLayout, CellRenderer cell, 
			                  Gtk.TreeModel TreeModel, TreeIter iter) {
					if (m_comboBoxLoggingLevel.Sensitive) {
						((CellRendererText)cell).Foreground = "white";
					} else {
						((CellRendererText)cell).ForegroundGdk = new Gdk.Color (167, 169, 169);
					}
				});
			
			string[] loggingLevels = new string[] {
				LoggingLevel.verbose.ToString (), LoggingLevel.debug.ToString (),
				LoggingLevel.info.ToString (), LoggingLevel.warning.ToString (),
				LoggingLevel.error.ToString (), LoggingLevel.assert.ToString ()
			};
			
			foreach (string value in loggingLevels) {
				m_comboBoxLoggingLevel.AppendText (value);
			}
			
			m_comboBoxLoggingLevel.Changed += new EventHandler (m_comboBoxLoggingLevel_Changed);
			AddToolItem (m_comboBoxLoggingLevel, toolbar);
			
			// Selecting the first item after the Changed handler is attached lets that handler set
			// m_selectedLoggingLevel from the text "verbose".
			m_comboBoxLoggingLevel.Active = 0;
			Gtk.Image image = new Gtk.Image ();
			image.Pixbuf = Gdk.Pixbuf.LoadFromResource ("Logcat.Resources.save-as_fff.png");
			ToolButton saveButton = new ToolButton (image, "");
			saveButton.TooltipText = "Save";
			saveButton.Clicked += new EventHandler (saveButton_Clicked);
			AddToolItem (saveButton, toolbar);
			image = new Gtk.Image ();
			image.Pixbuf = Gdk.Pixbuf.LoadFromResource ("Logcat.Resources.delete_fff.png");
			ToolButton toolButton = new ToolButton (image, "");
			toolButton.TooltipText = "Clear";
			toolButton.Clicked += new EventHandler (clearButton_Clicked);
			AddToolItem (toolButton, toolbar);
			image = new Gtk.Image ();
			image.Pixbuf = Gdk.Pixbuf.LoadFromResource ("Logcat.Resources.scrolllock_fff.png");
			ToggleToolButton toggleToolButton = new ToggleToolButton ();
			toggleToolButton.IconWidget = image;
			toggleToolButton.TooltipText = "Scroll Lock";
			toggleToolButton.Toggled += new EventHandler (scrollLockButton_Toggled);
			AddToolItem (toggleToolButton, toolbar);
			AddToolItem (new SeparatorToolItem (), toolbar);
			
			m_filterEntry = new DefaultStateEntry ("Filter...");
			m_filterEntry.OnEntryStateChanged += new EventHandler (m_filterEntry_Changed);
			AddToolItem (m_filterEntry, toolbar);
			
			this.m_treeView = new TreeView ();
			// set up tree view for Gtk.TreeView
			this.m_treeView.CanFocus = true;

			this.m_treeView.Name = "m_treeView";
			// Column 6 is the message text; interactive search is turned off by the next line.
			this.m_treeView.SearchColumn = 6;
			this.m_treeView.EnableSearch = false;
			this.GtkScrolledWindow = new ScrolledWindow ();
			this.GtkScrolledWindow.Name = "GtkScrolledWindow";
			this.GtkScrolledWindow.ShadowType = ShadowType.In;
			this.GtkScrolledWindow.Add (m_treeView);
			this.GtkScrolledWindow.ShowAll ();
			// The status box wraps the scrolled tree view and shows SetStatus messages at the
			// bottom right.
			m_statusBox = new Sdp.StatusBox (Sdp.StatusLocation.BottomRight);
			m_statusBox.Widget = GtkScrolledWindow;
			mainContentContainer.PackStart (m_statusBox, true, true, 0);
			m_mainWindow.ShowAll ();
		}

		/// <summary>
		/// Only ColumnTypes is taken from the given model. The store and filter are created at
		/// once, but the tree view gets the filter on the GTK thread.
		/// </summary>
		public Sdp.TreeModel Model
		{
			set
			{
				// set up the standard Gtk.TreeView
				m_logCatViewModel = new Gtk.TreeStore (value.ColumnTypes);
				// wrap the TreeStore with a TreeModelFilter so that we can filter based on text/logging level
				m_logCatViewModelLoggingLevelFilter =
					new Gtk.TreeModelFilter (m_logCatViewModel, null);
				
				// set the filter function
				m_logCatViewModelLoggingLevelFilter.VisibleFunc = 
					new Gtk.TreeModelFilterVisibleFunc (FilterLoggingLevelLogCatView);
				Gtk.Application.Invoke (delegate {
					m_treeView.Model = m_logCatViewModelLoggingLevelFilter;
				});
			}
		}
		public bool ScrollLocked
		{
			get;
			set;
		}

		/// <summary>
		/// Binds the cell's text to modelIndex and its foreground color to colorIndex. The column
		/// is added on the GTK thread.
		/// </summary>
		public void AddTextColumn (string title, int modelIndex, int colorIndex)
		{
			Application.Invoke (delegate {
				TreeViewColumn column = new TreeViewColumn (title, new CellRendererText (),
			                                            "text", modelIndex, "foreground", colorIndex);
				lock (m_columns)
					m_columns.Add (column);
				m_treeView.AppendColumn (column);
			});
		}
		
		/// <summary>
		/// Add nodes to the Tree View.
		/// </summary>
		/// <param id="nodes">an existing array of tree nodes</param>
		public void AddTreeNodes (Sdp.TreeNode[] nodes)
		{
			// Rows go into the underlying store, and the filter's VisibleFunc decides whether each
			// shows. The scroll runs in the same GTK-thread callback, after the rows exist.
			Application.Invoke (delegate {
				foreach (Sdp.TreeNode node in nodes) {
					m_logCatViewModel.AppendValues (node.Values);
				}	
				ScrollToEnd ();
			});
			
		}

		/// <summary>
		/// Clears the tree view nodes.
		/// </summary>
		public void ClearTreeNodes ()
		{
			Application.Invoke (delegate {
				m_logCatViewModel.Clear ();
			});
		}
		public void Present ()
		{
			m_mainWindow.Present ();
		}
		/// <summary>
		/// Sets the status.
		/// </summary>
		/// <param name="statusType">Status type.</param>
		/// <param name="statusText">Status text.</param>
		/// <param name="duration">In milliseconds.</param>
		public void SetStatus (Sdp.StatusType statusType, string statusText, int duration = 3000)
		{
			// duration is in milliseconds and defaults to 3000.
			Application.Invoke (delegate {
				m_statusBox.SetStatus (statusType, statusText, duration);
			});
		}
		public string Title
		{
			get
			{
				return m_mainWindow.Title;
			}
			set
			{
				Application.Invoke (delegate {
					m_mainWindow.Title = value;
				});
			}
		}

		/// <summary>
		/// Toolbar children must be ToolItems, so each widget is wrapped in one.
		/// </summary>
		private void AddToolItem (Widget widget, Toolbar toolbar)
		{
			ToolItem item = new ToolItem ();
			item.Add (widget);
			toolbar.Add (item);
			widget.Show ();
		}

		
		/// <summary>
		/// Labels take Pango markup. The 800 px width request matches the window width, so long
		/// text wraps by word.
		/// </summary>
		private void AddDescription (String desc, VBox box)
		{
			Gtk.Label label = new Gtk.Label ();
			label.Selectable = false;
			label.MarkupWithMnemonic = desc;
			label.SetAlignment (0.0f, 0.0f);
			label.LineWrap = true;
			label.LineWrapMode = Pango.WrapMode.Word;
			label.SetSizeRequest (800, -1);
			label.Justify = Gtk.Justification.Left;
			label.SelectRegion (-1, -1);
			label.SetPadding (5, 0);
			box.PackStart (label, false, false, 10);  
		}

		/// <summary>
		/// Re-runs FilterLoggingLevelLogCatView on every row with the new text.
		/// </summary>
		void m_filterEntry_Changed (object sender, EventArgs e)
		{
			if (m_logCatViewModelLoggingLevelFilter != null) {
				m_logCatViewModelLoggingLevelFilter.Refilter ();
			}
		}

		void m_comboBoxLoggingLevel_Changed (object sender, EventArgs e)
		{
			// The combo text is an enum name, so Parse maps it back. Example: "warning" gives
			// LoggingLevel.warning, value 4.
			m_selectedLoggingLevel =
				(LoggingLevel)Enum.Parse (typeof(LoggingLevel), m_comboBoxLoggingLevel.ActiveText);
			if (m_logCatViewModelLoggingLevelFilter != null) {
				m_logCatViewModelLoggingLevelFilter.Refilter ();
			}
		}

		void scrollLockButton_Toggled (object sender, EventArgs e)
		{
			if (ScrollLockButtonToggled != null)
				ScrollLockButtonToggled (this, EventArgs.Empty);	
		}

		void clearButton_Clicked (object sender, EventArgs e)
		{
			if (ClearButtonClicked != null)
				ClearButtonClicked (this, EventArgs.Empty);
		}

		/// <summary>
		/// The dialog calls ExportToCSV with the file the user picks.
		/// </summary>
		private void saveButton_Clicked (object sender, System.EventArgs e)
		{
			if (m_logCatViewModel != null) {
				ExportToCSVDialog exportToCSVDialog = 
					new ExportToCSVDialog (ExportToCSV, m_mainWindow);
				exportToCSVDialog.Run ();
			}
		}

		/// <summary>
		/// Writes a header of visible column titles, each followed by a comma, then one line per
		/// row. Each cell is rendered through the column's bindings, and the ", " separator is
		/// added after every column.
		/// </summary>
		private void ExportToCSV (string file)
		{
			using (System.IO.StreamWriter writer =
			       new System.IO.StreamWriter (file, false)) {
				Gtk.TreeIter iter;
				
				foreach (Gtk.TreeViewColumn column in m_treeView.Columns) {
					if (column.Visible)
						writer.Write (column.Title + ",");
				}
				writer.Write ("\n");
				
				// Iterates the unfiltered store, so rows hidden by the filter are written too.
				if (m_logCatViewModel.GetIterFirst (out iter)) {
					do {
						string perfRow = "";
						foreach (Gtk.TreeViewColumn column in m_treeView.Columns) {
							if (column.Visible) {
								column.CellSetCellData (m_logCatViewModel, iter, false, false);
								foreach (Gtk.CellRenderer renderer in column.CellRenderers) {
									Gtk.CellRendererText cellText = 
										renderer as Gtk.CellRendererText;
									if (cellText != null && cellText.Text != null) {
										// A text with a comma or a quote is quoted, so it stays one field.
										if (cellText.Text.IndexOfAny (new char[] { ',', '"' }) >= 0)
											perfRow += "\"" + cellText.Text.Replace ("\"", "\"\"") + "\"";
										else
											perfRow += cellText.Text;
									}
								}
							}
							perfRow += ", ";
						}
						writer.WriteLine (perfRow);
					} while (m_logCatViewModel.IterNext (ref iter));
				}
				
				// we need to flush and close the stream to ensure proper output
				//  to the file without truncation issues.
			}
		}

		/// <summary>
		/// A row shows when columns 1 to 6, lowercased and joined, contain the filter text and its
		/// priority is not below the selected level. Example: with info selected, "d" rows are
		/// hidden and "w" rows show. A null app name joins as empty. Rows with a null priority are
		/// hidden.
		/// </summary>
		private bool FilterLoggingLevelLogCatView (Gtk.TreeModel model, Gtk.TreeIter iter)
		{
			// filter by text from the entry in the top right of the logcat window
			string filterText = m_filterEntry.GetText.ToLower ();
			string loggingPriority = (string)model.GetValue (iter, 0);
			string logText = (string)model.GetValue (iter, 1) + " " +
				(string)model.GetValue (iter, 2) + " " +
				(string)model.GetValue (iter, 3) + " " +
				(string)model.GetValue (iter, 4) + " " +
				(string)model.GetValue (iter, 5) + " " +
				(string)model.GetValue (iter, 6);
			logText = logText.ToLower ();
	
			//filter by priority using the combo box
			if (loggingPriority != null) {
				loggingPriority = loggingPriority.ToLowerInvariant ();

				if (m_selectedLoggingLevel == LoggingLevel.verbose) {
						if (logText.Contains (filterText))
						return true;
				} else if (m_selectedLoggingLevel == LoggingLevel.debug) {
					if (logText.Contains (filterText)) {
						if (loggingPriority == "v")
							return false;
						return true;
					}
				} else if (m_selectedLoggingLevel == LoggingLevel.info) {
					if (logText.Contains (filterText)) {
						if (loggingPriority == "v" || loggingPriority == "d")	
							return false;
						return true;
					}
				} else if (m_selectedLoggingLevel == LoggingLevel.warning) {
					if (logText.Contains (filterText)) {
						if (loggingPriority == "v" || loggingPriority == "d" ||
							loggingPriority == "i")
							return false;
						return true;
					}
				} else if (m_selectedLoggingLevel == LoggingLevel.error) {
				if (logText.Contains (filterText)) {
					if (loggingPriority == "v" || loggingPriority == "d" ||
							loggingPriority == "i" || loggingPriority == "w")
						return false;
					return true;
					}
				} else if (m_selectedLoggingLevel == LoggingLevel.assert) {
					if (logText.Contains (filterText)) {
						if (loggingPriority == "v" || loggingPriority == "d" ||
							loggingPriority == "i" || loggingPriority == "w" || loggingPriority == "e")
							return false;
						return true;
					}
				}
				
			}
			return false;
		}

		/// <summary>
		/// Moves logcat scroll view to the last added row
		/// </summary>
		private void ScrollToEnd ()
		{
			// ScrollToCell needs a column, hence the column check. The count comes from the
			// filter, so it targets the last visible row. Example: 5 visible rows give path "4";
			// an empty view gives "0".
			if (ScrollLocked && m_treeView.Columns.Length > 0) {
				int iterNChildren = m_logCatViewModelLoggingLevelFilter.IterNChildren ();
				int lastRowNum = iterNChildren >= 1 ? iterNChildren - 1 : 0;
				
				m_treeView.ScrollToCell (new Gtk.TreePath (String.Format ("{0}", lastRowNum)),
					m_treeView.Columns [0], true, 0, 0);
			}
		}
	}
}
