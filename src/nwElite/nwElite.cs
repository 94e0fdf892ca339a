/*
 * Polls network sessions and open files on a timer and shows them as a tree of connected computers
 * beside a list view, with a tray icon, menus, a toolbar and two nested dialogs. Each tick runs
 * refreshData, which compares the fresh session list with the active list, moves computers that
 * vanished into inactive and greys their tree nodes, adds new ones, and then syncs each active
 * computer's open files by user name. It ends by calling refreshList, which brings the list view
 * in line with the tree selection. The list view remembers which tree node it shows in its Tag,
 * and disconnected entries are greyed rather than removed. Three settings are read from
 * nwelite.dat in the constructor and written back in the same order on a real close, while
 * minimizing or a title-bar close can hide the window to the tray instead.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Brainstorm;
using Brainstorm.NetworkManagement;
using Brainstorm.NetworkManagement.NT.Session;
using Brainstorm.NetworkManagement.NT.File;
using Syrezo;
using Syrezo.BinaryIO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections;

namespace nwElite
{
	class nwElite: Form
	{
		/// <summary>
		/// Seconds between refreshes, kept only as the timer's millisecond interval. Integer
		/// division truncates, so a 2500 ms interval reads back as 2. The Options dialog limits
		/// values to 1..100, which keeps the interval above zero.
		/// </summary>
		public int RefreshRate
		{
			get
			{
				return timer.Interval/1000;
			}
			set
			{
				timer.Interval = value*1000;
			}
		}
		public static void Main()
		{
			Application.Run( new nwElite() );
		}

		/// <summary>
		/// Builds every control, wires the events and then loads the saved settings. The timer is
		/// already enabled before the settings load, so a value read from the file replaces the
		/// 2000 ms default before the first tick fires.
		/// </summary>
		public nwElite()
		{
			hostname = Dns.GetHostName();
			this.Size = new Size( 800,600 );
			this.Text = "NetWatcher Elite";
			// The form icon must be set before makeNotifyIcon runs, because the tray icon copies
			// this.Icon.
			this.Icon = new Icon( this.GetType(), "Images.drivenet.ico" );
			makeNotifyIcon();
			makeMenu();
			// The list view is created before the splitter and the tree. Docking lays out the
			// last-added controls first, so the tree takes the left edge, the splitter sits beside
			// it and the list fills whatever remains.
			makeListViews();

			Splitter split = new Splitter();
			split.Parent = this;
			split.Dock = DockStyle.Left;
			
			tree = new TreeView();
			tree.Parent = this;
			tree.Dock = DockStyle.Left;
			// The root node is labelled with the host name. refreshList and the double-click
			// handler treat Nodes[0] as the computer-listing view.
			tree.Nodes.Add( hostname );
			tree.ImageList = new ImageList();
			tree.ImageList.TransparentColor = Color.Cyan;
			tree.ImageList.Images.Add( new Bitmap( this.GetType(), "Images.drivenet.bmp" ) );
			tree.ImageList.Images.Add( new Bitmap( this.GetType(), "Images.compSmall.bmp" ) );
			tree.Nodes[0].Expand();
			tree.Width = 150;
			// Selecting the root here happens before AfterSelect is wired, so refreshList is not
			// called yet. The list's Tag is still null, so the first refreshList clears the list
			// and tags it with this node.
			tree.SelectedNode = tree.Nodes[0];
			tree.AfterSelect += new TreeViewEventHandler( OnTreeSelectNode );
			
			makeToolbar();

			sBar = new StatusBar();
			sBar.Parent = this;
			sBar.Text = "I'm a status bar!";

			timer = new System.Windows.Forms.Timer();
			timer.Interval = 2000;
			timer.Tick += new EventHandler( OnTimerTick );
			timer.Enabled = true;

			// Matches a path that ends in a dot and exactly three word characters. For example,
			// "report.txt" matches, while "notes.html" and a plain folder path do not.
			isFile = new Regex( @"\.\w{3}$" );

			this.Closing += new System.ComponentModel.CancelEventHandler( OnClosing );
			this.Resize += new EventHandler( OnResize );

			// These defaults stand when the settings file is missing or cannot be opened.
			toSystrayOnClose = false;
			toSystrayOnMinimize = true;

			active = new ArrayList();
			inactive = new ArrayList();
			BinaryIO reader = null;
			try
			{
				// An IOException leaves reader null, and the block below is then skipped.
				reader = new BinaryIO( "nwelite.dat", BinaryMode.Read );
			}
			catch( System.IO.IOException )
			{}
			if( reader != null && reader.IsOpen )// if the file exisits, read it in
			{
				// The read order (int rate, close flag, minimize flag) must match the write order
				// in OnClosing. If the two differ, the casts read the wrong values.
				RefreshRate = (int)reader.Read();
				toSystrayOnClose = (bool)reader.Read();
				toSystrayOnMinimize = (bool) reader.Read();
				reader.Close();
			}
		}

		/// <summary>
		/// Runs once per timer tick. It reconciles the active and inactive computer lists with the
		/// current sessions, then reconciles each active computer's open files, then redraws the
		/// list view.
		/// </summary>
		private void refreshData()
		{
			SessionInfo[] check = SessionManagement.GetSessions(null,null,null,SessionInfoLevel.infoLevel502);
			Console.WriteLine( "There are {0} active computers.",active.Count );
			if (check != null)// if there are connections
			{
				foreach(SessionInfo obj in check)
				{
					SessionInfo502 si = (SessionInfo502)obj;
					Console.WriteLine( "Connection reported: {0} ({1})",si.ComputerName,si.UserName);
				}
				// The loop walks backward because remove() takes entries out of active, and
				// walking from the end keeps the indices still to be visited valid. If active
				// holds [A,B] and the sessions report [B,C], then A moves to inactive and B keeps
				// its place with a fresh ActiveTime. C is added by the next loop.
				for(int i = active.Count-1;i >= 0;i--)// check for disconnects
				{
					bool concheck = false;
					int j;
					for(j = 0;j < check.Length;j++)
					{
						if ( ((ComputerData)active[i]).Compname == check[j].ComputerName )
						{
							concheck = true;
							break;
						}
					}
					// When the loop breaks on a match, j still indexes the matching session, so
					// its connected time is copied onto the existing entry.
					if (concheck)
					{
						((ComputerData)active[i]).ActiveTime = ((SessionInfo502)check[j]).ActiveTime;
					}
					else // remove the active object
					{
						remove( (ComputerData)active[i] );
					}
				}
				foreach(SessionInfo obj in check)
				{
					SessionInfo502 si = (SessionInfo502)obj;

					
					// Sessions with an empty user name are never turned into computers. Only the
					// active list is searched, so a computer that reconnects after going inactive
					// gets a new entry rather than its old one back.
					if (si.UserName != "")
					{
						bool conaddcheck = false;
						for (int i = 0;i < active.Count;i++)
						{
							if (si.ComputerName == ((ComputerData)active[i]).Compname )
							{
								conaddcheck = true;
								break;
							}
						}
						if (!conaddcheck)
						{
							add(si);
						}
					}
				}
			}
			else // no connections
			{
				// If no sessions come back, every active computer is moved to inactive.
				for(int z = active.Count-1;z >= 0;z--)
				{
					remove( (ComputerData)active[z] );
				}
			}
			// Files are tied to a computer by user name alone. Two active computers with the same
			// user name would therefore both list the same open file.
			FileInfo2[] files = FileManagement.GetOpenFiles(null,null,null,FileInfoLevel.infoLevel3);
			if (files != null)// there are some files open
			{
				foreach (ComputerData cdata in active)
				{
					ArrayList aFiles = cdata.Active;
					// This walks from the end so that the remaining indices stay valid if
					// removeNode shrinks this list.
					for(int i = aFiles.Count-1;i >= 0;i--)// check for file closes
					{
						bool foundCheck = false;
						foreach(FileInfo2 obj in files)
						{
							FileInfo3 current = (FileInfo3)obj;
							// A file stays listed only while some open file has both the same user
							// and the same path.
							if (current.UserName == cdata.Username && ((NodeData)aFiles[i]).Path == current.PathName)
							{
								foundCheck = true;
								break;
							}
						}
						if (!foundCheck)
						{
							removeNode(cdata,(NodeData)aFiles[i]);
						}
					}
					foreach(FileInfo2 obj in files)//check for file adds
					{
						FileInfo3 current = (FileInfo3)obj;
						bool foundCheck = false;
						for(int i = 0;i < aFiles.Count;i++)
						{
							if (current.UserName == cdata.Username && current.PathName == ((NodeData)aFiles[i]).Path )
							{
								foundCheck = true;
								break;
							}
						}
						// The user check is repeated here because foundCheck stays false for files
						// that belong to other users, and those files must not be added.
						if (!foundCheck && current.UserName == cdata.Username)
						{
							addNode(cdata,current);
						}
					}
				}
			}
			else // no files open
			{
				// If no files are open at all, every active file of every active computer goes
				// through removeNode.
				foreach( ComputerData cdata in active )
				{
					for (int i = cdata.Active.Count-1;i >= 0;i--)
					{
						removeNode(cdata,(NodeData)cdata.Active[i]);
					}
				}
			}
			// Dumps both lists to the console on every tick.
			Console.WriteLine("----------------\nContents of active:");
			foreach( ComputerData cdata in active)
			{
				Console.WriteLine("Computer {0} ({1})  Activity: {2}",cdata.Compname,cdata.Username,cdata.IsActive);
				Console.WriteLine("   active: ----");
				foreach( NodeData d in cdata.Active )
				{
					Console.WriteLine ("   Node: {0}  Activity: {1}",d.Path,d.IsActive );
				}
				Console.WriteLine("   inactive: ----");
				foreach( NodeData d in cdata.Inactive )
				{
					Console.WriteLine ("   Node: {0}  Activity: {1}",d.Path,d.IsActive );
				}
			}
			Console.WriteLine("----------------\nContents of inactive:");
			foreach( ComputerData cdata in inactive)
			{
				Console.WriteLine("Computer {0} ({1})  Activity: {2}",cdata.Compname,cdata.Username,cdata.IsActive);
				Console.WriteLine("   active: ----");
				foreach( NodeData d in cdata.Active )
				{
					Console.WriteLine ("   Node: {0}  Activity: {1}",d.Path,d.IsActive );
				}
				Console.WriteLine("   inactive: ----");
				foreach( NodeData d in cdata.Inactive )
				{
					Console.WriteLine ("   Node: {0}  Activity: {1}",d.Path,d.IsActive );
				}
			}
			Console.WriteLine("\n");

			this.refreshList();
		}
	
		/// <summary>
		/// Brings the list view up to date with the tree selection, either as computers under the
		/// root or as one computer's files. A fresh fill adds everything at once. Otherwise the
		/// method greys stale items and appends missing ones, so the items already shown keep their
		/// order.
		/// </summary>
		private void refreshList()
		{
			// list.Tag records which node the list currently shows. When the selection changes,
			// the list is emptied, which forces the fresh-fill path below.
			if ( list.Tag != tree.SelectedNode )
			{
				list.Items.Clear();
				list.Tag = tree.SelectedNode;
			}
			if (list.Tag == tree.Nodes[0])// if the selected node is the root, list computers
			{
				// On a fresh fill inactive computers go in first and active ones last; the scans
				// below skip grey items wherever they stand.
				if ( list.Items.Count == 0 && active.Count+inactive.Count != 0 )
				{
					for (int i = 0;i < inactive.Count;i++)
					{
						addListComputer((ComputerData)inactive[i]);
					}
					for (int i = 0;i < active.Count;i++)
					{
						addListComputer((ComputerData)active[i]);
					}
				}
				else
				{
					// remove all computers that are no longer in the list
					for (int i = list.Items.Count - 1;i >= 0;i--)
					{
						// Grey items are disconnected computers already; skip them.
						if ( list.Items[i].ForeColor == Color.Gray )
							continue;

						// Items are matched to computers by their text, which is the computer name
						// alone, unlike the tree text, which also carries the user name.
						bool found = false;
						foreach( ComputerData cdata in active )
						{
							if ( list.Items[i].Text == cdata.Compname )//found the same computer
							{
								found = true;
								break;
							}
						}
						if ( !found )
							this.removeListComputer(list.Items[i]);
					}

					//add all the computers that are in the list and not in list.items
					foreach( ComputerData cdata in active )
					{
						// Example: the list holds A (normal) and B (grey), and active is [A,C]. A
						// is found and only its time is updated. The grey B is skipped. C is not
						// found among the non-grey items, so it is appended.
						bool found = false;
						int i;
						for ( i = list.Items.Count - 1;i >= 0;i-- )
						{
							if ( list.Items[i].ForeColor == Color.Gray )
								continue;

							if ( list.Items[i].Text == cdata.Compname )
							{
								found = true;
								break;
							}
						}
						if ( !found )
							this.addListComputer( cdata );
						else
						{
							// After a break, i still points at the matched item, and SubItems[2]
							// is the "Connected Time" column.
							list.Items[i].SubItems[2].Text = cdata.ActiveTime.ToString();
						}
					}
				}
			}// end list computers
			else// if the node selected was a computer, list its contents
			{
				// The selected node is a computer node here, and its Tag is the data object that
				// add() stored on it.
				ArrayList aFiles = ((ComputerData)tree.SelectedNode.Tag).Active;
				ArrayList iFiles = ((ComputerData)tree.SelectedNode.Tag).Inactive;
				if (list.Items.Count == 0 && aFiles.Count+iFiles.Count != 0 )
				{
						for ( int i = 0;i < iFiles.Count;i++ )
							this.addListNode((NodeData)iFiles[i]);

						for ( int i = 0;i < aFiles.Count;i++)
							this.addListNode((NodeData)aFiles[i]);
				}
				else
				{
					// An item survives only if it is not grey and its text equals an active path.
					// Every other item is greyed, including items that are grey already.
					for (int i = list.Items.Count-1;i >= 0;i--)//remove files that are no longer in the active list
					{
						bool found = false;
						for(int j = 0;j < aFiles.Count;j++)
						{
							if ( list.Items[i].Text == ((NodeData)aFiles[j]).Path &&
								list.Items[i].ForeColor != Color.Gray )
							{
								found = true;
								break;
							}
						}
						if( !found )
							this.removeListNode(list.Items[i]);
					}

					// Active paths are appended when no non-grey item carries them. A path that
					// was greyed earlier and opens again therefore shows up twice, once grey and
					// once normal.
					foreach (NodeData nd in aFiles)// add files that arent already there
					{
						bool found = false;
						for (int i = list.Items.Count-1; i>= 0; i--)
						{
							if( list.Items[i].Text == nd.Path && list.Items[i].ForeColor != Color.Gray)
							{
								found = true;
								break;
							}
						}
						if ( !found )
							this.addListNode( nd );
					}
				}// end else
			}// end list files
		}// end refreshList()
			

		private void updateTree()
		{
			MessageBox.Show("Warning: deprecated updateTree called!");
			info = SessionManagement.GetSessions(null,null,null,SessionInfoLevel.infoLevel502);

			if (info != null)//connections
			{
				//refresh the current connections in the tree and status bar
				if ( tree.Nodes[0].Nodes.Count != 0 )//check to see if any nodes need to be deleted
				foreach (TreeNode tn in tree.Nodes[0].Nodes)
				{
					bool found = false;
					foreach( SessionInfo si in info )
					{
						SessionInfo1 _info = (SessionInfo1)si;
						if (tn.Text == _info.ComputerName)
						{
							found = true;
							break;
						}
					}
					if (!found)
						this.remove_connection( tn );
				}// end check for dead nodes...

				//check to see if nodes need to be added
				foreach(SessionInfo si in info)
				{
					SessionInfo502 _info = (SessionInfo502)si;
					bool found = false;
					if ( tree.Nodes[0].Nodes.Count != 0 )
						foreach ( TreeNode tn in tree.Nodes[0].Nodes )
						{
							if (_info.ComputerName == tn.Text)
							{
								found = true;
								break;
							}
						}
					if (!found || tree.Nodes.Count == 0)
					{
						add_connection(_info);
						if (tree.Nodes.Count == 1)
							tree.Nodes[0].Expand();
					}
				}
				sBar.Text = tree.Nodes[0].Nodes.Count + " computer(s) currently connected.";
			}// end if (info != null), connections...
			else // no connections
			{
				sBar.Text = "No connections.";
				if (tree.Nodes[0].Nodes.Count != 0)
				{
					foreach(TreeNode tn in tree.Nodes[0].Nodes)
					{
						remove_connection(tn);
					}
					updateList();
				}
			}
		}
		
		private void updateList()
		{
			MessageBox.Show("Warning: deprecated updateList called!");
			if (info != null)//list is results
			{
					if ( tree.SelectedNode != list.Tag as TreeNode )
						{
							list.Items.Clear();
							list.Tag = tree.SelectedNode;
						}
					//computer listing
					if ( tree.SelectedNode == tree.Nodes[0] )
					{
						if ( list.Items.Count != 0 )
						{
							foreach (ListViewItem lvi in list.Items)
							{
								bool found = false;
								foreach ( SessionInfo si in info )
								{
									SessionInfo1 _info = (SessionInfo1)si;
									if ( lvi.Text == _info.ComputerName )
									{
										found = true;
										break;
									}

								}
								if (!found)
									list.Items.Remove(lvi);
							}
						}

						foreach( SessionInfo si in info )
						{
							SessionInfo2 _info = (SessionInfo2)si;
							bool found = false;
							foreach (ListViewItem l in list.Items)
							{
								if ( l.Text == _info.ComputerName )
								{
									found = true;
									break;
								}
							}
							if ( !found )
							{	
								ListViewItem lvi = new ListViewItem();
								lvi.Text = _info.ComputerName;
								lvi.SubItems.Add(_info.UserName);
								lvi.SubItems.Add(_info.ActiveTime+"");
								lvi.ImageIndex = 0;
								list.Items.Add(lvi);
							}
							else
							{
								foreach(ListViewItem l in list.Items)
								{
									if ( l.Text == _info.ComputerName )
										l.SubItems[2].Text = _info.ActiveTime+"";
								}
							}
						}
					}
					// ---- END compu -------------- listing


					//list files
					else
					{
						FileInfo2[] files = FileManagement.GetOpenFiles(null,null,(String)tree.SelectedNode.Tag,FileInfoLevel.infoLevel3);
						if ( files != null )
						{
							foreach (FileInfo2 file in files)
							{
								FileInfo3 f = (FileInfo3)file;


								bool found = false;
								foreach ( ListViewItem l in list.Items )
								{
									if ( l.Text == f.PathName )
									{
										found = true;
										break;
									}
								}

								if (!found)
								{
									ListViewItem l = new ListViewItem();
									l.Text = f.PathName;
									l.SubItems.Add( f.UserName );
									if ( isFile.IsMatch( f.PathName ) )
										l.ImageIndex = 2;
									else
										l.ImageIndex = 1;
									list.Items.Add(l);
								}
							}
							
							//remove the ones no longer there
							if ( list.Items.Count != 0 )
							{
								foreach( ListViewItem lvi in list.Items )
								{
									bool found = false;
									foreach( FileInfo2 file in files )
									{
										FileInfo3 f = (FileInfo3)file;
										if (f.PathName == lvi.Text)
										{
											found = true;
											break;
										}
									}
									if (!found)
										list.Items.Remove( lvi );
								}
							}
						}
						else // no files open
						{
							if ( list.Items.Count != 0 ) 
								list.Items.Clear();
						}
					}
					//------------- END file listing..
			}// END LIST IS RESULTS
			else // no connections...
				list.Items.Clear();
		}// end updateList()

		private void remove_connection(TreeNode tn)
		{
			MessageBox.Show("Warning: deprecated remove_connection called!");
			tn.Remove();
			if ( (TreeNode)list.Tag == tn )
			{
				tree.SelectedNode = tree.Nodes[0];
				updateList();
			}
				
		}

		private void add_connection(SessionInfo502 session)
		{
			MessageBox.Show("Warning: deprecated AddConnection called!");
			TreeNode node = new TreeNode( session.ComputerName, 1,1);
			node.Tag = session.UserName;
			tree.Nodes[0].Nodes.Add( node );
		}
		
		/// <summary>
		/// Registers a newly seen computer. It creates its data object, adds it to active and adds
		/// a tree node under the root that reads "name (user)".
		/// </summary>
		private void add(SessionInfo502 session)
		{
			ComputerData cd = new ComputerData(session.ComputerName,session.UserName);
			active.Add(cd);
			TreeNode tn = new TreeNode (cd.Compname +" ("+ cd.Username + ")");
			tn.Tag = cd;
			// add() stores the tree node in cd.tn, and remove() and OnListDoubleClick read it
			// back. The node's Tag points the other way, from the node to the data.
			cd.tn = tn; 
			tree.Nodes[0].Nodes.Add(tn);
			// The root is expanded again once it gets its first child, so the new computer is
			// visible straight away.
			if (tree.Nodes[0].Nodes.Count == 1)
				tree.Nodes[0].Expand();
		}

		/// <summary>
		/// Marks a computer as disconnected. Its tree node stays in place and turns grey, and the
		/// object moves from active to inactive, where refreshList can still list it.
		/// </summary>
		private void remove(ComputerData cd)
		{
			cd.Disconnected();
			cd.tn.ForeColor = Color.Gray;
			active.Remove(cd);
			inactive.Add(cd);
		}

		/// <summary>
		/// Records a newly opened path on the computer's active file list.
		/// </summary>
		private void addNode(ComputerData cd,FileInfo3 info)
		{
			cd.Active.Add(new NodeData(info.PathName,cd));
		}
		private void removeNode(ComputerData cd,NodeData nd)
		{
			cd.RemoveNode(nd);
		}

		/// <summary>
		/// Builds a computer row whose subitems follow the column order: user name, then connected
		/// time. Image index 0 is the computer bitmap in both image lists.
		/// </summary>
		private void addListComputer(ComputerData cd)
		{
			ListViewItem lvi = new ListViewItem( cd.Compname );
			lvi.Tag = cd;
			lvi.SubItems.Add( cd.Username );
			lvi.SubItems.Add( cd.ActiveTime + "" );
			lvi.ImageIndex = 0;
			if (!cd.IsActive)
				lvi.ForeColor = Color.Gray;
			list.Items.Add(lvi);
		}

		/// <summary>
		/// Items are greyed rather than removed.
		/// </summary>
		private void removeListComputer(ListViewItem lvi)
		{
			lvi.ForeColor = Color.Gray;
		}

		private void addListNode(NodeData nd)
		{
			ListViewItem lvi = new ListViewItem( nd.Path );
			lvi.Tag = nd;
			if (!nd.IsActive)
				lvi.ForeColor = Color.Gray;
			list.Items.Add( lvi );
		}

		/// <summary>
		/// Files, like computers, are greyed rather than removed, so the comparisons in refreshList
		/// skip or re-add items by their colour.
		/// </summary>
		private void removeListNode(ListViewItem lvi)
		{
			lvi.ForeColor = Color.Gray;
		}

//-------------------------------------- VOID MAKE-----------------//
		private void makeListViews()
		{
			// Creates the three columns in the same order as the subitems that addListComputer
			// adds.
			list = new ListView();
			list.Parent = this;
			list.Dock = DockStyle.Fill;
			list.View = View.Details;
			list.Columns.Add("Name",100,HorizontalAlignment.Left);
			list.Columns.Add("Username",100,HorizontalAlignment.Left);
			list.Columns.Add("Connected Time",100,HorizontalAlignment.Left);
			// Both image lists are filled in the same order (computer 0, folder 1, file 2), so one
			// ImageIndex works in every view.
			list.LargeImageList = new ImageList();
			list.LargeImageList.ColorDepth = ColorDepth.Depth24Bit;
			list.LargeImageList.ImageSize = new Size(48,48);
			list.LargeImageList.TransparentColor = Color.Cyan;
			list.LargeImageList.Images.Add( new Bitmap( this.GetType(), "Images.compLarge.bmp"));
			list.LargeImageList.Images.Add( new Bitmap( this.GetType(), "Images.folderLarge.bmp"));
			list.LargeImageList.Images.Add( new Bitmap( this.GetType(), "Images.fileLarge.bmp"));
			list.SmallImageList = new ImageList();
			list.SmallImageList.Images.Add( new Bitmap( this.GetType(), "Images.compSmall.bmp"));
			list.SmallImageList.Images.Add( new Bitmap( this.GetType(), "Images.folderSmall.bmp"));
			list.SmallImageList.Images.Add( new Bitmap( this.GetType(), "Images.fileSmall.bmp"));
			list.SmallImageList.TransparentColor = Color.Cyan;
			list.DoubleClick += new EventHandler( OnListDoubleClick );
		}

		private void makeToolbar()
		{
			// AddStrip cuts the toolbar bitmap into images of the ImageList's size, and these are
			// given to the buttons in order.
			Bitmap buttons = new Bitmap(this.GetType(),"Images.toolbar.bmp");
			ImageList iList = new ImageList();
			iList.Images.AddStrip( buttons );
			iList.TransparentColor = Color.Cyan;
			ToolBar toolbar = new ToolBar();
			toolbar.Parent = this;
			toolbar.Dock = DockStyle.Top;
			toolbar.ImageList = iList;
			toolbar.ShowToolTips = true;
			toolbar.ButtonClick += new ToolBarButtonClickEventHandler( OnToolbarClick );
			ToolBarButton t;
			int i = 0;
			
			// Buttons are identified by their Text in OnToolbarClick, so renaming one breaks its
			// dispatch.
			t = new ToolBarButton();
			t.ImageIndex = i ++;
			t.Text = "Expand";
			t.ToolTipText = "Expand the selected item";
			toolbar.Buttons.Add( t );

			t = new ToolBarButton();
			t.ImageIndex = i ++;
			t.Text = "Collapse";
			t.ToolTipText = "Collapse the selected item";
			toolbar.Buttons.Add( t );

			// The separator takes no image, so i is not advanced. The View button therefore uses
			// the strip's third image.
			t = new ToolBarButton();
			t.Style = ToolBarButtonStyle.Separator;
			t.Text = "Seperator";
			toolbar.Buttons.Add( t );

			t = new ToolBarButton();
			t.ImageIndex = i ++;
			t.ToolTipText = "Change the current View";
			t.Text = "View";
			t.Style = ToolBarButtonStyle.DropDownButton;
			toolbar.Buttons.Add( t );
			// The arrow of the drop-down button opens this menu. A click on the button itself goes
			// to OnToolbarClick, which steps through the views instead.
			ContextMenu cMenu = new ContextMenu();
			string[] views = { "Large Icons","Small Icons","List","Details" };
			for (int j = 0;j < views.Length;j++)
			{
				cMenu.MenuItems.Add( views[j], new EventHandler( OnToolbarViewClick ) );
			}
			t.DropDownMenu = cMenu;
		}
		//------------------------ END VOID makeToolbar()
		
		private void makeMenu()
		{
			// Submenus are reached by position, for example MenuItems[0] for File and MenuItems[1]
			// for View, so inserting a top-level item shifts these indices.
			this.Menu = new MainMenu();
			this.Menu.MenuItems.Add( "File" );
			this.Menu.MenuItems[0].MenuItems.Add( "Save List...", new EventHandler( FileMenu) );
			this.Menu.MenuItems[0].MenuItems[0].Enabled = false;
			this.Menu.MenuItems[0].MenuItems.Add( "-" );
			// Exit is handled by FileMenu, which matches on the item's text.
			this.Menu.MenuItems[0].MenuItems.Add( "Exit", new EventHandler( FileMenu ));
			this.Menu.MenuItems.Add( "View" );
			this.Menu.MenuItems[1].MenuItems.Add( "List View" );
			this.Menu.MenuItems[1].MenuItems[0].MenuItems.Add( "Large Icons", new EventHandler( OnMenuViewListClick ));
			this.Menu.MenuItems[1].MenuItems[0].MenuItems.Add( "Small Icons", new EventHandler( OnMenuViewListClick ));
			this.Menu.MenuItems[1].MenuItems[0].MenuItems.Add( "List", new EventHandler( OnMenuViewListClick ));
			this.Menu.MenuItems[1].MenuItems[0].MenuItems.Add( "Details", new EventHandler( OnMenuViewListClick ));
			this.Menu.MenuItems[1].MenuItems.Add( "-" );
			this.Menu.MenuItems[1].MenuItems.Add( "Options", new EventHandler( OnMenuViewOptionsClick ) );
			this.Menu.MenuItems.Add( "Help" );
			this.Menu.MenuItems[2].MenuItems.Add( "About", new EventHandler( HelpMenu ));
		}
		
		private void makeNotifyIcon()
		{
			// The Restore item starts disabled because the window is visible. OnResize and
			// OnClosing enable it when they hide the window, and OnNotifyIconClick disables it
			// again.
			notifyIcon1 = new NotifyIcon();
			notifyIcon1.Icon = this.Icon;
			notifyIcon1.Text = "Netwatcher Elite";
			notifyIcon1.Visible = true;
			notifyIcon1.ContextMenu = new ContextMenu();
			notifyIcon1.ContextMenu.MenuItems.Add( new MenuItem( "Restore", new EventHandler( OnNotifyIconClick ) ) );
			notifyIcon1.ContextMenu.MenuItems[0].DefaultItem = true;
			notifyIcon1.ContextMenu.MenuItems[0].Enabled = false;
			notifyIcon1.ContextMenu.MenuItems.Add( new MenuItem( "Options", new EventHandler( OnMenuViewOptionsClick ) ) );
			notifyIcon1.ContextMenu.MenuItems.Add("-");
			notifyIcon1.ContextMenu.MenuItems.Add( new MenuItem( "Exit", new EventHandler( OnNotifyMenu ) ) );
			notifyIcon1.DoubleClick += new EventHandler (OnNotifyIconClick );
		}

//-------------------------------------- END VOID MAKE-----------------//

		//event handling
		private void OnToolbarClick( object obj, ToolBarButtonClickEventArgs tbbkea )
		{
			// The toolbar dispatches on button text. "Expand" and "Collapse" act on the tree's
			// current selection, which the constructor sets to the root.
			ToolBarButton tb = tbbkea.Button;
			switch (tb.Text)
			{
				case "Expand":
					tree.SelectedNode.ExpandAll();
					break;
				case "Collapse":
					tree.SelectedNode.Collapse();
					break;
				case "View":
					// Each click advances the view one step through the cycle LargeIcon,
					// SmallIcon, List, Details and back to LargeIcon.
					switch (list.View)
					{
						case View.LargeIcon:
							list.View = View.SmallIcon;
							break;
						case View.SmallIcon:
							list.View = View.List;
							break;
						case View.List:
							list.View = View.Details;
							break;
						case View.Details:
							list.View = View.LargeIcon;
							break;
						default:
							break;
					}
					break;
				default:
					break;
			}
		}// end OnToolbarClick
		
		private void OnToolbarViewClick( object obj, EventArgs ea )
		{
			MenuItem m = (MenuItem ) obj;
			// "Details" and any unrecognised text both select Details view.
			switch (m.Text)
			{
				case "Large Icons":
					list.View = View.LargeIcon;
					break;
				case "Small Icons":
					list.View = View.SmallIcon;
					break;
				case "List":
					list.View = View.List;
					break;
				case "Details":
				default:
					list.View = View.Details;
					break;
			}
		}// end OnToolbarViewClick

		private void OnMenuClick( object obj, EventArgs ea )
		{
			this.Close();
		}

		private void OnMenuViewListClick( object obj, EventArgs ea)
		{
			MenuItem m = (MenuItem) obj;
			switch (m.Text)
			{
				case "Large Icons":
					list.View = View.LargeIcon;
					break;
				case "Small Icons":
					list.View = View.SmallIcon;
					break;
				case "List":
					list.View = View.List;
					break;
				case "Details":
				default:
					list.View = View.Details;
					break;
			}
		}// end OnMenuViewListClick
		
		/// <summary>
		/// The dialog is filled from the current settings, and they are applied only if it returns
		/// OK. Nothing is written to the file until the form closes.
		/// </summary>
		private void OnMenuViewOptionsClick(object obj, EventArgs ea)
		{
			Options o = new Options();
			o.RefreshRate = this.RefreshRate;
			o.ToSystrayOnCloseBox = this.toSystrayOnClose;
			o.ToSystrayOnMinBox = this.toSystrayOnMinimize;
			DialogResult result = o.ShowDialog();
			if (result == DialogResult.OK)
			{
				this.RefreshRate = o.RefreshRate;
				this.toSystrayOnClose = o.ToSystrayOnCloseBox;
				this.toSystrayOnMinimize = o.ToSystrayOnMinBox;
			}
		}

		/// <summary>
		/// Fires every RefreshRate seconds and drives the whole polling cycle.
		/// </summary>
		private void OnTimerTick( object obj, EventArgs ea )
		{
			refreshData();
		}

		/// <summary>
		/// Selecting a different node changes what list.Tag should be, so refreshList clears the
		/// list and fills it again.
		/// </summary>
		private void OnTreeSelectNode( object obj, TreeViewEventArgs tvea )
		{
			refreshList();
		}

		/// <summary>
		/// Double-clicking a computer row in the root view selects that computer's tree node.
		/// AfterSelect then shows its files.
		/// </summary>
		private void OnListDoubleClick( object obj, EventArgs ea )
		{
			if ( tree.SelectedNode == tree.Nodes[0]) // only works if root is selected
			{
				tree.SelectedNode = ((ComputerData)list.SelectedItems[0].Tag).tn;
			}
		}

		/// <summary>
		/// When the tray option is on, minimizing hides the window instead of leaving it on the
		/// taskbar, and Restore becomes available from the tray menu.
		/// </summary>
		private void OnResize( object obj, EventArgs ea )
		{
			if ( this.WindowState == FormWindowState.Minimized && toSystrayOnMinimize)
			{
				this.Hide();
				notifyIcon1.ContextMenu.MenuItems[0].Enabled = true;
			}
		}

		/// <summary>
		/// This does nothing while the window is visible. Otherwise it shows the window again and
		/// returns it from the minimized state to normal.
		/// </summary>
		private void OnNotifyIconClick( object obj, EventArgs ea )
		{
			if (! this.Visible )
			{
				this.Show();
				this.WindowState = FormWindowState.Normal;
				notifyIcon1.ContextMenu.MenuItems[0].Enabled = false;
			}
		}

		private void OnNotifyMenu( object obj, EventArgs ea )
		{
			MenuItem m = (MenuItem )obj;
			if (m.Text == "Exit")
			{
				this.Close();
			}
		}

		/// <summary>
		/// A close that started from the title bar or system menu (closeClick set in WndProc), with
		/// the tray option on, is cancelled and the window is hidden. Every other close, including
		/// Exit from the menus, saves the settings and lets the form close.
		/// </summary>
		private void OnClosing( object obj, System.ComponentModel.CancelEventArgs cea )
		{
			if ( closeClick && toSystrayOnClose )
			{
				this.Hide();
				notifyIcon1.ContextMenu.MenuItems[0].Enabled = true;
				cea.Cancel = true;
				// The flag is reset so that a later Exit from the tray menu really closes the
				// form.
				closeClick = false;
			}
			else
			{
				// The tray icon is hidden before the form closes.
				notifyIcon1.Visible = false;
				BinaryIO writer = null;
				try
				{
					writer = new BinaryIO( "nwelite.dat", BinaryMode.Write );
				}
				catch( System.IO.IOException )
				{}
				if( writer != null && writer.IsOpen )// write out our refreshrate to a file
				{
					try
					{
						// The write order (int, bool, bool) must match the reads in the
						// constructor.
						writer.Write(RefreshRate);
						writer.Write(toSystrayOnClose);
						writer.Write(toSystrayOnMinimize);
						writer.Close();
					}
					catch(Exception e)
					{
						MessageBox.Show("Exception caught onclose()" + e.Message);
					}
				}
			}
		}

		/// <summary>
		/// A system close command, which comes from the title-bar button, the system menu or
		/// Alt+F4, sets closeClick before the base handler raises Closing. This lets OnClosing tell
		/// it apart from calls to Close() made by the menus.
		/// </summary>
		protected override void WndProc(ref Message m)
		{
			if (m.Msg == WM_SYSCOMMAND && (int)m.WParam == SC_CLOSE)
			{
				closeClick = true;
			}
			base.WndProc (ref m);
		}

		private void HelpMenu( object obj, EventArgs ea )
		{
			AboutBox a = new AboutBox();
			a.ShowDialog();
		}
		private System.Windows.Forms.ListView list;
		private System.Windows.Forms.TreeView tree;
		private System.Windows.Forms.StatusBar sBar;
		private SessionInfo[] info;
		private System.Windows.Forms.Timer timer;
		private System.Text.RegularExpressions.Regex isFile;
		private bool closeClick;
		protected bool toSystrayOnMinimize;
		protected bool toSystrayOnClose;
		private System.Windows.Forms.NotifyIcon notifyIcon1;
		private System.ComponentModel.IContainer components;
		private ArrayList active;
		private ArrayList inactive;
		private readonly string hostname;
	
		/// <summary>
		/// These are the standard Win32 values for the system-command message and its close
		/// command.
		/// </summary>
		private const int WM_SYSCOMMAND = 0x0112;
		private const int SC_CLOSE = 0xF060;


		/// <summary>
		/// A modal About dialog. Its only control is an OK button, and its picture and text lines
		/// are drawn in OnPaint.
		/// </summary>
		private class AboutBox : Form
		{
			public AboutBox()
			{
				this.Text = "About NetWatcher Elite";
				this.StartPosition = FormStartPosition.CenterParent;
				this.FormBorderStyle = FormBorderStyle.FixedDialog;
				this.ControlBox = false;
				this.MaximizeBox = false;
				this.MinimizeBox = false;
				this.ShowInTaskbar = false;
			
				Button b = new Button();
				b.Parent = this;
				b.Text = "OK";
				// The OK button is centred horizontally and sits one font height above the bottom
				// edge.
				b.Location = new Point( (ClientSize.Width - b.Width)/2, ClientSize.Height-b.Height-Font.Height);
				b.DialogResult = DialogResult.OK;
				AcceptButton = b;
			}

			/// <summary>
			/// Draws the 32x32 image inset by one font height. Each credit line is drawn to the
			/// right of the image, and line i is placed at y = (i+1) * the font height.
			/// </summary>
			protected override void OnPaint( PaintEventArgs pea )
			{
				Graphics g = pea.Graphics;
				ImageList il = new ImageList();
				il.TransparentColor = Color.Cyan;
				il.ImageSize = new Size(32,32);
				il.Images.Add( new Bitmap( this.GetType(), "Images.drivenet_large.bmp"));
				g.DrawImage( il.Images[0], Font.Height, Font.Height );

				String[] credits = { "NetWatcherElite","v1.0beta","Alex Sample","netwatcher.example"};
				Font fnt = new Font( "Times New Roman", 16 );
				for (int i = 0;i < credits.Length;i++)
				{
					g.DrawString( credits[i], fnt, new SolidBrush( this.ForeColor ), fnt.Height + il.Images[0].Width, (i+1)*fnt.Height );
				}

			}
		}

		//options window class
		private class Options : Form
		{
		
			/// <summary>
			/// This property and the next read and write the checkboxes directly, so a value set
			/// before ShowDialog is what the dialog shows.
			/// </summary>
			public bool ToSystrayOnMinBox
			{
				get
				{
					return toSystrayOnMinBox.Checked;
				}
				set
				{
					toSystrayOnMinBox.Checked = value;
				}
			}

			public bool ToSystrayOnCloseBox
			{
				get
				{
					return toSystrayOnCloseBox.Checked;
				}
				set
				{
					toSystrayOnCloseBox.Checked = value;
				}
			}

			/// <summary>
			/// The NumericUpDown holds a decimal, which is cast to int here. Assigning a value
			/// outside 1..100 throws ArgumentOutOfRangeException.
			/// </summary>
			public int RefreshRate
			{
				get
				{
					return (int)refreshRate.Value;
				}

				set
				{
					refreshRate.Value = value;
				}
			}
			/// <summary>
			/// The buttons' DialogResult values close the modal dialog and become the result of
			/// ShowDialog. Because of this, no click handlers are needed.
			/// </summary>
			public Options()
			{
				this.Text = "Options";
				this.Icon = new Icon( this.GetType(), "Images.drivenet.ico" );
				this.StartPosition = FormStartPosition.CenterParent;
				this.FormBorderStyle = FormBorderStyle.FixedDialog;
				ControlBox = false;
				MaximizeBox = false;
				MinimizeBox = false;
				ShowInTaskbar = false;
				Button okButton = new Button();
				okButton.Parent = this;
				okButton.Text = "OK";
				// OK ends exactly at the horizontal centre and Cancel starts there, so the pair is
				// centred together.
				okButton.Location = new Point( ClientSize.Width/2 - okButton.Width, ClientSize.Height-okButton.Height-Font.Height);
				okButton.DialogResult = DialogResult.OK ;

				Button cancelButton = new Button();
				cancelButton.Parent = this;
				cancelButton.Text = "Cancel";
				cancelButton.Location = new Point(ClientSize.Width/2 , ClientSize.Height-cancelButton.Height-Font.Height);
				cancelButton.DialogResult = DialogResult.Cancel;

				Label secondsLabel = new Label();
				secondsLabel.Parent = this;
				secondsLabel.Text = "Seconds between update: ";
				secondsLabel.Location = new Point( Font.Height,Font.Height);
				secondsLabel.AutoSize = true;

				refreshRate = new NumericUpDown();
				refreshRate.Parent = this;
				refreshRate.Minimum = 1;
				refreshRate.Maximum = 100;
				refreshRate.Increment = 1;
				// The 5 shown here is only a starting value, because the caller overwrites it
				// through RefreshRate before showing the dialog.
				refreshRate.Value = 5;
				refreshRate.Location = new Point( Font.Height *2 + secondsLabel.Width, Font.Height );
				refreshRate.Width = 40;

			
				toSystrayOnMinBox = new CheckBox();
				toSystrayOnMinBox.Parent = this;
				toSystrayOnMinBox.Location = new Point(Font.Height, (int)(Font.Height*2.5 ));
				toSystrayOnMinBox.Text = "Send to system tray when minimized";
				toSystrayOnMinBox.Size = new Size(250,toSystrayOnMinBox.Size.Height);
			
				toSystrayOnCloseBox = new CheckBox();
				toSystrayOnCloseBox.Parent = this;
				toSystrayOnCloseBox.Location = new Point( Font.Height, Font.Height*4);
				toSystrayOnCloseBox.Text = "Send to system tray when closed";
				toSystrayOnCloseBox.Size = new Size(250, toSystrayOnCloseBox.Height);
			
			}

			private NumericUpDown refreshRate;
			private CheckBox toSystrayOnMinBox;
			private CheckBox toSystrayOnCloseBox;
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);

			// 
			// notifyIcon1
			// 
			this.notifyIcon1.Text = "notifyIcon1";
			this.notifyIcon1.Visible = true;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(292, 272);
			this.Name = "nwElite";

		}

		/// <summary>
		/// Only the "Exit" item acts. "Save List..." shares this handler but is disabled when the
		/// menu is built.
		/// </summary>
		private void FileMenu( object obj, EventArgs ea )
		{
			MenuItem m = (MenuItem )obj;
			if ( m.Text == "Exit" )
			{
				this.Close();
			}
		}
	}
}
