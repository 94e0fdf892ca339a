// Stand-in for the Brainstorm network-management library, a .NET wrapper of the Windows server's
// session and open-file enumeration, which no package registry serves. Only the members nwElite
// calls are here. It serves this machine alone, whose file server is Samba: each call runs
// `smbstatus --json` and reads the sessions, tree connects and open files from its answer.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Web.Script.Serialization;

namespace Brainstorm.NetworkManagement
{
	static class SmbStatus
	{
		public static IDictionary<string,object> Read()
		{
			ProcessStartInfo psi = new ProcessStartInfo( "smbstatus", "--json" );
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;
			using( Process p = Process.Start( psi ) )
			{
				string json = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return (IDictionary<string,object>)new JavaScriptSerializer().DeserializeObject( json );
			}
		}

		/// <summary>
		/// The object under key, empty when smbstatus left it out.
		/// </summary>
		public static IDictionary<string,object> Section( IDictionary<string,object> obj, string key )
		{
			object section;
			if ( obj.TryGetValue( key, out section ) )
				return (IDictionary<string,object>)section;
			return new Dictionary<string,object>();
		}

		/// <summary>
		/// The process id of the smbd that serves a session or an open.
		/// </summary>
		public static string Pid( IDictionary<string,object> obj )
		{
			return (string)Section( obj, "server_id" )["pid"];
		}
	}
}

namespace Brainstorm.NetworkManagement.NT.Session
{
	public enum SessionInfoLevel { infoLevel502 }

	public class SessionInfo
	{
		public string ComputerName;
	}

	public class SessionInfo1 : SessionInfo
	{
		public string UserName;
		/// <summary>
		/// Whole seconds the session has been connected.
		/// </summary>
		public int ActiveTime;
	}

	public class SessionInfo2 : SessionInfo1 {}

	public class SessionInfo502 : SessionInfo2 {}

	public class SessionManagement
	{
		/// <summary>
		/// The sessions on server (null: this machine), narrowed to client and user where they are
		/// given; null when there are none.
		/// </summary>
		public static SessionInfo[] GetSessions( string server, string client, string user, SessionInfoLevel level )
		{
			IDictionary<string,object> status = SmbStatus.Read();
			List<SessionInfo> found = new List<SessionInfo>();
			foreach( IDictionary<string,object> s in SmbStatus.Section( status, "sessions" ).Values )
			{
				SessionInfo502 si = new SessionInfo502();
				si.ComputerName = (string)s["remote_machine"];
				si.UserName = (string)s["username"];
				// connected from the earliest tree connect of the session
				DateTimeOffset since = DateTimeOffset.MaxValue;
				foreach( IDictionary<string,object> t in SmbStatus.Section( status, "tcons" ).Values )
				{
					DateTimeOffset at = DateTimeOffset.Parse( (string)t["connected_at"], CultureInfo.InvariantCulture );
					if ( (string)t["session_id"] == (string)s["session_id"] && at < since )
						since = at;
				}
				if ( since != DateTimeOffset.MaxValue )
					si.ActiveTime = (int)(DateTimeOffset.Now - since).TotalSeconds;
				if ( (client == null || client == si.ComputerName) && (user == null || user == si.UserName) )
					found.Add( si );
			}
			return found.Count == 0 ? null : found.ToArray();
		}
	}
}

namespace Brainstorm.NetworkManagement.NT.File
{
	public enum FileInfoLevel { infoLevel3 }

	public class FileInfo2 {}

	public class FileInfo3 : FileInfo2
	{
		public string PathName;
		public string UserName;
	}

	public class FileManagement
	{
		/// <summary>
		/// One entry per open of a file on server (null: this machine), with its full local path,
		/// narrowed to basePath and user where they are given; null when nothing is open.
		/// </summary>
		public static FileInfo2[] GetOpenFiles( string server, string basePath, string user, FileInfoLevel level )
		{
			IDictionary<string,object> status = SmbStatus.Read();
			Dictionary<string,string> users = new Dictionary<string,string>();
			foreach( IDictionary<string,object> s in SmbStatus.Section( status, "sessions" ).Values )
				users[SmbStatus.Pid( s )] = (string)s["username"];
			List<FileInfo2> found = new List<FileInfo2>();
			foreach( KeyValuePair<string,object> file in SmbStatus.Section( status, "open_files" ) )
			{
				foreach( IDictionary<string,object> open in SmbStatus.Section( (IDictionary<string,object>)file.Value, "opens" ).Values )
				{
					FileInfo3 fi = new FileInfo3();
					fi.PathName = file.Key;
					users.TryGetValue( SmbStatus.Pid( open ), out fi.UserName );
					if ( (basePath == null || fi.PathName.StartsWith( basePath )) && (user == null || user == fi.UserName) )
						found.Add( fi );
				}
			}
			return found.Count == 0 ? null : found.ToArray();
		}
	}
}
