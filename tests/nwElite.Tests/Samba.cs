using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace nwElite.Tests
{
	/// <summary>
	/// A Samba server on loopback port 1445 with a guest share in a temp folder and a user alice
	/// (password pw); state directories stay at their defaults, so smbstatus sees its sessions.
	/// </summary>
	public class Samba : IDisposable
	{
		public readonly string Share = Util.TempDir();
		readonly Process smbd;

		public Samba()
		{
			string conf = Path.Combine(Share, "..", Path.GetFileName(Share) + ".conf");
			File.WriteAllText(conf, "[global]\nserver role = standalone server\ninterfaces = lo\nbind interfaces only = yes\n" +
				"smb ports = 1445\nmap to guest = Bad User\n[share]\npath = " + Share + "\nguest ok = yes\nread only = no\n");
			Process.Start("useradd", "-M alice").WaitForExit();
			ProcessStartInfo psi = new ProcessStartInfo("smbpasswd", "-a -s alice");
			psi.UseShellExecute = false;
			psi.RedirectStandardInput = true;
			using (Process p = Process.Start(psi))
			{
				p.StandardInput.Write("pw\npw\n");
				p.StandardInput.Close();
				p.WaitForExit();
			}
			smbd = Process.Start("smbd", "--foreground -s " + conf);
			Util.Until(() => { try { new TcpClient("127.0.0.1", 1445).Close(); return true; } catch (SocketException) { return false; } });
		}

		public void Dispose()
		{
			Process.Start("kill", smbd.Id.ToString()).WaitForExit();
		}
	}

	[CollectionDefinition("Samba")]
	public class SambaCollection : ICollectionFixture<Samba> {}

	/// <summary>
	/// An smbclient session on the share from 127.0.0.1 or ::1, as guest or as user%password, fed
	/// commands on its standard input.
	/// </summary>
	class Client : IDisposable
	{
		readonly Process p;

		public Client(string ip, string user = null)
		{
			ProcessStartInfo psi = new ProcessStartInfo("smbclient", "//localhost/share -I " + ip + " -p 1445 " + (user == null ? "-N" : "-U " + user));
			psi.UseShellExecute = false;
			psi.RedirectStandardInput = true;
			psi.RedirectStandardOutput = true;
			p = Process.Start(psi);
		}

		public void Send(string line)
		{
			p.StandardInput.WriteLine(line);
			p.StandardInput.Flush();
		}

		public void Dispose()
		{
			Send("quit");
			p.WaitForExit();
		}
	}

	static class Util
	{
		public static string TempDir()
		{
			string dir = Path.Combine(Path.GetTempPath(), "nwElite-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>
		/// A window started in a new working folder, shown, as the program starts it.
		/// </summary>
		public static nwElite Start(string dir = null)
		{
			Directory.SetCurrentDirectory(dir ?? TempDir());
			nwElite w = new nwElite();
			w.Show();
			return w;
		}

		public static object Get(object o, string field)
		{
			return o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		public static void Set(object o, string field, object value)
		{
			o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);
		}

		public static object Call(object o, string method, params object[] args)
		{
			return o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
		}

		/// <summary>
		/// One tick of the window's timer.
		/// </summary>
		public static void Tick(nwElite w)
		{
			Call(Get(w, "timer"), "OnTick", EventArgs.Empty);
		}

		public static void Until(Func<bool> done)
		{
			for (int i = 0; i < 100 && !done(); i++)
				Thread.Sleep(100);
			Assert.True(done());
		}

		/// <summary>
		/// Ticks until done holds.
		/// </summary>
		public static void TickUntil(nwElite w, Func<bool> done)
		{
			Until(() => { Tick(w); return done(); });
		}

		/// <summary>
		/// Runs start, which opens a modal dialog of type name, and act on that dialog once it shows.
		/// </summary>
		public static void OnDialog(string name, Action<Form> act, Action start)
		{
			System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
			t.Interval = 100;
			t.Tick += delegate
			{
				foreach (Form f in Application.OpenForms)
					if (f.GetType().Name == name && f.Visible)
					{
						t.Stop();
						act(f);
						return;
					}
			};
			t.Start();
			start();
			t.Dispose();
		}

		public static ArrayList List(nwElite w, string field)
		{
			return (ArrayList)Get(w, field);
		}
	}
}
