// Stand-in for the profiler host's SDK (namespace Sdp). The host program can't be had, so this
// holds only the members that the Logcat plug-in calls, plus Connect and Disconnect, through which
// the host's part (the example, the tests) connects a device. It is not the host's code.
using System;

/// <summary>
/// A device that the host is connected to, known by its serial.
/// </summary>
public class Device
{
	string m_name;

	public Device (string name)
	{
		m_name = name;
	}

	public string GetName ()
	{
		return m_name;
	}
}

/// <summary>
/// A process on the connected device. The stand-in's device is this machine.
/// </summary>
public class Process
{
	public class Properties
	{
		public string name;
	}

	Properties m_properties = new Properties ();

	public Process (string name)
	{
		m_properties.name = name;
	}

	public Properties GetProperties ()
	{
		return m_properties;
	}
}

namespace Sdp
{
	public interface IToolPlugin
	{
		string Name { get; }

		void Launch ();
	}

	public static class SdpApp
	{
		public static readonly EventsManager EventsManager = new EventsManager ();
		public static readonly ConnectionManager ConnectionManager = new ConnectionManager ();
	}

	public class EventsManager
	{
		public readonly DeviceEvents DeviceEvents = new DeviceEvents ();
	}

	public class DeviceEvents
	{
		public event EventHandler ClientConnectACK;
		public event EventHandler ClientDisconnectACK;

		internal void Raise (bool connected)
		{
			EventHandler handler = connected ? ClientConnectACK : ClientDisconnectACK;
			if (handler != null)
				handler (this, EventArgs.Empty);
		}
	}

	public class ConnectionManager
	{
		Device m_device;

		public bool IsConnected ()
		{
			return m_device != null;
		}

		public Device GetConnectedDevice ()
		{
			return m_device;
		}

		/// <summary>
		/// The process with this id on the connected device (this machine), or null where there
		/// is none.
		/// </summary>
		public Process GetProcessByID (uint id)
		{
			if (m_device == null)
				return null;
			try {
				return new Process (System.Diagnostics.Process.GetProcessById ((int)id).ProcessName);
			} catch (ArgumentException) {
				return null;
			}
		}

		public void Connect (Device device)
		{
			m_device = device;
			SdpApp.EventsManager.DeviceEvents.Raise (true);
		}

		public void Disconnect ()
		{
			m_device = null;
			SdpApp.EventsManager.DeviceEvents.Raise (false);
		}
	}

	public class TreeModel
	{
		public TreeModel (Type[] columnTypes)
		{
			ColumnTypes = columnTypes;
		}

		public Type[] ColumnTypes { get; private set; }
	}

	public class TreeNode
	{
		public object[] Values { get; set; }
	}

	public enum StatusType
	{
		Other,
		Error
	}

	public enum StatusLocation
	{
		BottomRight
	}

	/// <summary>
	/// Holds a widget and shows a status text below it, at its bottom right.
	/// </summary>
	public class StatusBox : Gtk.VBox
	{
		Gtk.Label m_label = new Gtk.Label ();
		int m_statusCount;

		public StatusBox (StatusLocation location)
		{
			m_label.SetAlignment (1.0f, 0.5f);
			m_label.SetPadding (4, 0);
			PackEnd (m_label, false, false, 2);
		}

		public Gtk.Widget Widget
		{
			set
			{
				PackStart (value, true, true, 0);
			}
		}

		/// <summary>
		/// Shows the text until the next status, or for durationMs milliseconds where that is
		/// above 0.
		/// </summary>
		public void SetStatus (StatusType type, string text, int durationMs)
		{
			int status = ++m_statusCount;
			string markup = GLib.Markup.EscapeText (text);
			m_label.Markup = type == StatusType.Error ? "<span color=\"red\">" + markup + "</span>" : markup;
			if (durationMs > 0) {
				GLib.Timeout.Add ((uint)durationMs, delegate {
					if (status == m_statusCount)
						m_label.Text = "";
					return false;
				});
			}
		}
	}

	/// <summary>
	/// An entry that shows a greyed default text while it is empty and unfocused.
	/// </summary>
	public class DefaultStateEntry : Gtk.Entry
	{
		string m_defaultText;
		bool m_showsDefault;
		string m_lastText = "";

		public event EventHandler OnEntryStateChanged;

		public DefaultStateEntry (string defaultText)
		{
			m_defaultText = defaultText;
			ShowDefault ();
		}

		/// <summary>
		/// What the user typed: "" while the default text shows.
		/// </summary>
		public string GetText
		{
			get
			{
				return m_showsDefault ? "" : Text;
			}
		}

		void ShowDefault ()
		{
			m_showsDefault = true;
			Text = m_defaultText;
			ModifyText (Gtk.StateType.Normal, new Gdk.Color (128, 128, 128));
		}

		void HideDefault ()
		{
			m_showsDefault = false;
			// A new modifier style drops the grey set in ShowDefault.
			ModifyStyle (new Gtk.RcStyle ());
		}

		protected override bool OnFocusInEvent (Gdk.EventFocus evnt)
		{
			if (m_showsDefault) {
				HideDefault ();
				Text = "";
			}
			return base.OnFocusInEvent (evnt);
		}

		protected override bool OnFocusOutEvent (Gdk.EventFocus evnt)
		{
			if (Text == "")
				ShowDefault ();
			return base.OnFocusOutEvent (evnt);
		}

		protected override void OnChanged ()
		{
			if (m_showsDefault && Text != m_defaultText)
				HideDefault ();
			base.OnChanged ();
			if (GetText != m_lastText) {
				m_lastText = GetText;
				if (OnEntryStateChanged != null)
					OnEntryStateChanged (this, EventArgs.Empty);
			}
		}
	}

	/// <summary>
	/// A top-level window, transient for its parent unless that is null.
	/// </summary>
	public class TopLevelWindow : Gtk.Window
	{
		public TopLevelWindow (Gtk.Window parent) : base (Gtk.WindowType.Toplevel)
		{
			if (parent != null)
				TransientFor = parent;
		}
	}

	/// <summary>
	/// A modal save-file chooser that hands the chosen path to its export action.
	/// </summary>
	public class ExportToCSVDialog
	{
		Action<string> m_export;
		Gtk.Window m_parent;

		public ExportToCSVDialog (Action<string> export, Gtk.Window parent)
		{
			m_export = export;
			m_parent = parent;
		}

		public void Run ()
		{
			Gtk.FileChooserDialog dialog = new Gtk.FileChooserDialog ("Export to CSV", m_parent,
				Gtk.FileChooserAction.Save, "Cancel", Gtk.ResponseType.Cancel,
				"Save", Gtk.ResponseType.Accept);
			dialog.DoOverwriteConfirmation = true;
			try {
				if (dialog.Run () == (int)Gtk.ResponseType.Accept)
					m_export (dialog.Filename);
			} finally {
				dialog.Destroy ();
			}
		}
	}
}
