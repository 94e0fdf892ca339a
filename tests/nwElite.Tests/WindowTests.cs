/*
 * Exercises the window's view menus, toolbar, options dialog, settings file, tray behaviour and
 * About box, reaching private fields and handlers through reflection. The dialogs are modal, so
 * OnDialog acts on them from a timer while the menu click that opened them is still running. The
 * minimize test starts openbox as a window manager and kills it in a finally block.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static nwElite.Tests.Util;

namespace nwElite.Tests
{
	public class WindowTests
	{
		static readonly View[] views = { View.LargeIcon, View.SmallIcon, View.List, View.Details };

		static T Control<T>(Control parent, string text = null) where T : Control
		{
			// Returns the first child of type T, or the first whose text matches exactly; First
			// throws when none matches.
			return parent.Controls.OfType<T>().First(c => text == null || c.Text == text);
		}

		static void Click(ToolBar toolbar, string button)
		{
			// Invokes the toolbar's click handler with the button whose text matches, in place of
			// a mouse click.
			Call(toolbar, "OnButtonClick", new ToolBarButtonClickEventArgs(toolbar.Buttons.Cast<ToolBarButton>().First(b => b.Text == button)));
		}

		[Fact]
		public void ViewModesFromMenuToolbarAndDropDown()
		{
			using (nwElite w = Start())
			{
				ListView list = (ListView)Get(w, "list");
				ToolBar toolbar = Control<ToolBar>(w);
				for (int i = 0; i < 4; i++)
				{
					w.Menu.MenuItems[1].MenuItems[0].MenuItems[i].PerformClick();
					Assert.Equal(views[i], list.View);
				}
				// The menu loop left Details, so successive View clicks wrap round: LargeIcon,
				// SmallIcon, List, Details.
				for (int i = 0; i < 4; i++)
				{
					Click(toolbar, "View");
					Assert.Equal(views[i], list.View);
				}
				for (int i = 3; i >= 0; i--)
				{
					// Walks the drop-down from Details back to LargeIcon.
					toolbar.Buttons[3].DropDownMenu.MenuItems[i].PerformClick();
					Assert.Equal(views[i], list.View);
				}
			}
		}

		[Fact]
		public void ExpandAndCollapseTheSelectedNode()
		{
			using (nwElite w = Start())
			{
				TreeView tree = (TreeView)Get(w, "tree");
				TreeNode child = tree.Nodes[0].Nodes.Add("computer");
				child.Nodes.Add("file");
				Click(Control<ToolBar>(w), "Collapse");
				Assert.False(tree.Nodes[0].IsExpanded);
				Click(Control<ToolBar>(w), "Expand");
				Assert.True(tree.Nodes[0].IsExpanded && child.IsExpanded);
			}
		}

		[Fact]
		public void OptionsOkAppliesAndCancelKeeps()
		{
			using (nwElite w = Start())
			{
				OnDialog("Options", f =>
				{
					// The defaults are a refresh of 2, tray on minimize, and no tray on close.
					Assert.Equal(2, Control<NumericUpDown>(f).Value);
					Assert.True(Control<CheckBox>(f, "Send to system tray when minimized").Checked);
					Assert.False(Control<CheckBox>(f, "Send to system tray when closed").Checked);
					Control<NumericUpDown>(f).Value = 7;
					Control<CheckBox>(f, "Send to system tray when minimized").Checked = false;
					Control<CheckBox>(f, "Send to system tray when closed").Checked = true;
					Control<Button>(f, "OK").PerformClick();
				}, () => w.Menu.MenuItems[1].MenuItems[2].PerformClick());
				// The 7 entered in the dialog becomes a 7000 ms timer interval.
				Assert.Equal(7000, ((System.Windows.Forms.Timer)Get(w, "timer")).Interval);
				Assert.Equal(new object[] { true, false }, new[] { Get(w, "toSystrayOnClose"), Get(w, "toSystrayOnMinimize") });

				NotifyIcon tray = (NotifyIcon)Get(w, "notifyIcon1");
				OnDialog("Options", f =>
				{
					Assert.Equal(7, Control<NumericUpDown>(f).Value);
					Control<NumericUpDown>(f).Value = 9;
					Control<CheckBox>(f, "Send to system tray when closed").Checked = false;
					Control<Button>(f, "Cancel").PerformClick();
				}, () => tray.ContextMenu.MenuItems[1].PerformClick());
				Assert.Equal(7, w.RefreshRate);
				Assert.Equal(true, Get(w, "toSystrayOnClose"));
			}
		}

		[Fact]
		public void SettingsAreSavedOnExitAndReadOnStart()
		{
			string dir = TempDir();
			using (nwElite w = Start(dir))
			{
				// In a new working folder the defaults are rate 2, no tray on close and tray on
				// minimize.
				Assert.Equal(new object[] { 2, false, true }, new[] { w.RefreshRate, Get(w, "toSystrayOnClose"), Get(w, "toSystrayOnMinimize") });
				w.RefreshRate = 5;
				Set(w, "toSystrayOnClose", true);
				Set(w, "toSystrayOnMinimize", false);
				// Menu 0, item 2 writes the settings to nwelite.dat in the working folder, as the
				// next assertion checks.
				w.Menu.MenuItems[0].MenuItems[2].PerformClick();
				Assert.True(File.Exists(Path.Combine(dir, "nwelite.dat")));
			}
			using (nwElite w = Start(dir))
				Assert.Equal(new object[] { 5, true, false }, new[] { w.RefreshRate, Get(w, "toSystrayOnClose"), Get(w, "toSystrayOnMinimize") });
		}

		static void Pump(System.Func<bool> done)
		{
			// Handles pending window messages between checks, because state changes from the
			// window manager arrive as messages.
			Until(() => { Application.DoEvents(); return done(); });
		}

		// Minimizing needs a window manager.
		[Fact]
		public void MinimizeSendsToTrayAndRestoreBringsBack()
		{
			Process wm = Process.Start("openbox");
			try
			{
				Thread.Sleep(1000);
				using (nwElite w = Start())
				{
					MenuItem restore = ((NotifyIcon)Get(w, "notifyIcon1")).ContextMenu.MenuItems[0];
					Set(w, "toSystrayOnMinimize", false);
					w.WindowState = FormWindowState.Minimized;
					// With tray on minimize off, the window stays visible and Restore stays
					// disabled.
					Pump(() => w.WindowState == FormWindowState.Minimized);
					Assert.True(w.Visible);
					Assert.False(restore.Enabled);

					w.WindowState = FormWindowState.Normal;
					Pump(() => w.WindowState == FormWindowState.Normal);
					Set(w, "toSystrayOnMinimize", true);
					w.WindowState = FormWindowState.Minimized;
					Pump(() => !w.Visible);
					Assert.True(restore.Enabled);
					restore.PerformClick();
					Pump(() => w.WindowState == FormWindowState.Normal);
					Assert.False(restore.Enabled);
				}
			}
			finally
			{
				wm.Kill();
			}
		}

		// A title-bar close with close-to-tray on hides the window and leaves Restore usable.
		[Fact]
		public void CloseToTrayEnablesRestore()
		{
			using (nwElite w = Start())
			{
				Set(w, "toSystrayOnClose", true);
				// the close button's WM_SYSCOMMAND/SC_CLOSE, then the close itself
				Call(w, "WndProc", Message.Create(w.Handle, 0x0112, (System.IntPtr)0xF060, System.IntPtr.Zero));
				w.Close();
				// The window is hidden but not disposed, so the using block still disposes it.
				Assert.False(w.Visible);
				Assert.False(w.IsDisposed);
				Assert.True(((NotifyIcon)Get(w, "notifyIcon1")).ContextMenu.MenuItems[0].Enabled);
			}
		}

		[Fact]
		public void AboutPaintsImageAndCredits()
		{
			using (nwElite w = Start())
			{
				Form about = null;
				OnDialog("AboutBox", f =>
				{
					about = f;
					// Paints the dialog into a bitmap through OnPaint, so pixels can be checked
					// without a screen capture.
					Bitmap b = new Bitmap(f.ClientSize.Width, f.ClientSize.Height);
					using (Graphics g = Graphics.FromImage(b))
						Call(f, "OnPaint", new PaintEventArgs(g, f.ClientRectangle));
					// The point one font height plus 16 pixels in from the corner must be white;
					// with a 13-pixel font that is pixel (29, 29).
					int at = f.Font.Height + 16;
					Assert.Equal(Color.White.ToArgb(), b.GetPixel(at, at).ToArgb());
					// Some pixel in the 100 columns that start 32 past that point, within the top
					// half, must be in the form's text colour; for at = 29 these are columns 61 to
					// 160.
					Assert.Contains(Enumerable.Range(at + 32, 100).SelectMany(x => Enumerable.Range(0, f.ClientSize.Height / 2).Select(y => b.GetPixel(x, y))),
						c => c.ToArgb() == f.ForeColor.ToArgb());
					Control<Button>(f, "OK").PerformClick();
				}, () => w.Menu.MenuItems[2].MenuItems[0].PerformClick());
				Assert.False(about.Visible);
			}
		}
	}
}
