/*
 * Drives the monitor window against the shared Samba server, starting smbclient sessions and
 * calling the timer's tick by hand. Each test starts with no sessions, because the constructor
 * kills leftover smbclient processes and then waits for an empty session list. The tests check
 * that sessions and open files appear in the tree, the list and the active collection, and that
 * they turn gray and move to inactive when they end.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Brainstorm.NetworkManagement.NT.File;
using Brainstorm.NetworkManagement.NT.Session;
using Xunit;
using static nwElite.Tests.Util;

namespace nwElite.Tests
{
	/// <summary>
	/// Uses the one Samba fixture for the collection, and the assembly turns off parallel runs, so
	/// tests never see each other's sessions.
	/// </summary>
	[Collection("Samba")]
	public class MonitorTests
	{
		readonly Samba samba;

		public MonitorTests(Samba samba)
		{
			this.samba = samba;
			// sessions left by a test that failed
			System.Diagnostics.Process.Start("pkill", "-x smbclient").WaitForExit();
			NoSessions();
		}

		/// <summary>
		/// Writes a file into the share, using its name as its content, and returns the local path
		/// that open-file entries report.
		/// </summary>
		string Share(string name)
		{
			string path = Path.Combine(samba.Share, name);
			File.WriteAllText(path, name);
			return path;
		}

		static void NoSessions()
		{
			// GetSessions returns null rather than an empty array when nothing is connected, so
			// null means no sessions.
			Until(() => SessionManagement.GetSessions(null, null, null, SessionInfoLevel.infoLevel502) == null);
		}

		static int OpenFiles()
		{
			FileInfo2[] files = FileManagement.GetOpenFiles(null, null, null, FileInfoLevel.infoLevel3);
			// Counts open-file entries and reads the null answer for none as zero.
			return files == null ? 0 : files.Length;
		}

		[Fact]
		public void SessionsShowInTreeAndList()
		{
			using (nwElite w = Start())
			{
				TreeView tree = (TreeView)Get(w, "tree");
				ListView list = (ListView)Get(w, "list");
				Client c = new Client("127.0.0.1");
				TickUntil(w, () => tree.Nodes[0].Nodes.Count == 1);
				TreeNode node = tree.Nodes[0].Nodes[0];
				ComputerData cd = (ComputerData)node.Tag;
				Assert.Equal("127.0.0.1 (nobody)", node.Text);
				Assert.Equal(new[] { "127.0.0.1", "nobody" }, new[] { list.Items[0].Text, list.Items[0].SubItems[1].Text });
				Assert.Same(cd, List(w, "active")[0]);

				c.Dispose();
				TickUntil(w, () => !cd.IsActive);
				Assert.Equal(Color.Gray, node.ForeColor);
				Assert.Equal(Color.Gray, list.Items[0].ForeColor);
				Assert.Empty(List(w, "active"));
				Assert.Same(cd, List(w, "inactive")[0]);
			}
		}

		[Fact]
		public void OpenFilesShowUnderTheirComputer()
		{
			string path = Share("a.txt");
			using (nwElite w = Start())
			using (Client c = new Client("127.0.0.1"))
			{
				TreeView tree = (TreeView)Get(w, "tree");
				ListView list = (ListView)Get(w, "list");
				c.Send("open a.txt");
				// The session can be listed before its open file, so the wait covers both counts.
				TickUntil(w, () => List(w, "active").Count == 1 && ((ComputerData)List(w, "active")[0]).Active.Count == 1);
				ComputerData cd = (ComputerData)List(w, "active")[0];
				Assert.Equal(path, ((NodeData)cd.Active[0]).Path);

				list.Items[0].Selected = true;
				Call(w, "OnListDoubleClick", list, System.EventArgs.Empty);
				Assert.Same(cd.tn, tree.SelectedNode);
				Assert.Equal(path, list.Items[0].Text);

				c.Send("close 1");
				TickUntil(w, () => cd.Inactive.Count == 1);
				Assert.Empty(cd.Active);
				Assert.Equal(path, ((NodeData)cd.Inactive[0]).Path);
				Assert.Equal(Color.Gray, list.Items[0].ForeColor);

				// another user's computer gets none of this user's files
				using (Client alice = new Client("::1", "alice%pw"))
				{
					c.Send("open a.txt");
					TickUntil(w, () => List(w, "active").Count == 2 && cd.Active.Count == 1);
					// One extra tick after the wait gives a wrongly assigned file a chance to show
					// before the emptiness checks.
					Tick(w);
					Assert.Empty(((ComputerData)List(w, "active")[1]).Active);
					Assert.Empty(((ComputerData)List(w, "active")[1]).Inactive);
				}
			}
		}

		// A grey row below an active one must not hide it from the next tick.
		[Fact]
		public void ComputerRowsAreNotDuplicated()
		{
			using (nwElite w = Start())
			{
				ListView list = (ListView)Get(w, "list");
				Client six = new Client("::1");
				TickUntil(w, () => list.Items.Count == 1);
				Client four = new Client("127.0.0.1");
				TickUntil(w, () => list.Items.Count == 2);
				Assert.Equal("127.0.0.1", list.Items[1].Text);

				four.Dispose();
				TickUntil(w, () => list.Items[1].ForeColor == Color.Gray);
				// A duplicate row would be added on this further tick after the row turns gray, so
				// the count must stay at 2.
				Tick(w);
				Assert.Equal(2, list.Items.Count);

				six.Dispose();
				TickUntil(w, () => List(w, "active").Count == 0);
				Assert.All(list.Items.Cast<ListViewItem>(), i => Assert.Equal(Color.Gray, i.ForeColor));
			}
		}

		// What ends within one interval is all taken off on the next tick.
		[Fact]
		public void OneTickTakesOffAllThatEnded()
		{
			Share("a.txt"); Share("b.txt"); Share("c.txt");
			using (nwElite w = Start())
			{
				Client four = new Client("127.0.0.1");
				Client six = new Client("::1");
				for (int i = 1; i <= 3; i++)
				{
					four.Send("open " + "abc"[i - 1] + ".txt");
					// Waits until smbstatus lists each open before sending the next, so the count
					// climbs 1, 2, 3 in order.
					Until(() => OpenFiles() == i);
				}
				TickUntil(w, () => List(w, "active").Count == 2 && ((ComputerData)List(w, "active")[0]).Active.Count == 3);
				ComputerData cd = (ComputerData)List(w, "active")[0];

				for (int i = 1; i <= 2; i++)
				{
					// Closing 1 and 2 takes OpenFiles from 3 to 2 to 1, and the single Tick after
					// the loop must move both files to inactive.
					four.Send("close " + i);
					Until(() => OpenFiles() == 3 - i);
				}
				Tick(w);
				Assert.Equal(2, cd.Inactive.Count);

				four.Dispose();
				six.Dispose();
				// Waits for smbstatus to drop both sessions, so the next single tick sees both
				// computers end together.
				NoSessions();
				Tick(w);
				Assert.Empty(List(w, "active"));
				Assert.Equal(2, List(w, "inactive").Count);
			}
		}
	}
}
