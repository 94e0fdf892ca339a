/*
 * Tracks computers and the files or directories each one has, moving each entry from an active
 * list to an inactive list. Data gives every instance an ID from one static counter shared by both
 * subclasses, and stamps the entry time when built and the exit time when Disconnected runs.
 * NodeData reads the file system once at construction to learn whether its path is a directory
 * and, for a file, its length as a fileSize, which ComputerData.AddNode adds to a running transfer
 * total. RemoveNode and ComputerData.Disconnected call each node's Disconnected as they move it to
 * the inactive list.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace nwElite
{
    /// <summary>
    /// A class to enclose fileSize and restrict its value setting
    /// to condition in the constructor that calls this
    /// </summary>
    [Serializable()]
    public class fileSize
    {
        long size;
        public long bytes { get { return size; } }
        public float kbytes { get { return size / 1024f; } }
        public float mbytes { get { return size / 1048576f; } }
        public fileSize(long size) { this.size = size; }
        public static implicit operator long(fileSize fs) { return fs.size; }

        public override string ToString()
        {
            // Every size under 2048 bytes reads "1 KB"; larger ones are divided out, so 5000 bytes
            // gives "4.88 KB" and 1500000 bytes gives "1.43 MB".
            if (size < 2048)
                return "1 KB";
            else if (size < 1048576)
                return string.Format("{0:N2} KB", size / 1024.0);
            else return string.Format("{0:N2} MB", size / 1048576.0);
        }
    }

    /// <summary>
    /// superclass for both types of data (so ID could be used for any node)
    /// </summary>
    [Serializable()]
    abstract class Data
    {
        protected DateTime entry;
        protected DateTime exit;
        protected int id;
        protected bool isActive;
        /// <summary>
        /// Static, so ComputerData and NodeData draw from one sequence and no two objects built in
        /// a run share an ID.
        /// </summary>
        static int totalID = 0;
        public int ID { get { return id; } }
        public bool IsActive { get { return isActive; } }

        public static int nextID()
        {
            // Post-increment hands out the current value before raising it, so the first object
            // gets 0 and the next gets 1.
            return totalID++;
        }

        protected Data()
        {
            id = nextID();
            isActive = true;
            entry = DateTime.Now;
        }
        public virtual void Disconnected()
        {
            Console.WriteLine("Disconnecting!");
            isActive = false;
            exit = DateTime.Now;
        }
    }

    /// <summary>
    /// To help take care of all the info needed about a computer
    /// logged in
    /// </summary>
    [Serializable()]
    class ComputerData : Data
    {
        /// <summary>
        /// Running sum of the sizes of files passed to AddNode; RemoveNode and Disconnected leave
        /// it unchanged.
        /// </summary>
        long total_transfer;
        int activeTime;
        TreeNode treenode;
        /// <summary>
        /// stores the NodeData files that are in 'active' state
        /// </summary>
        System.Collections.ArrayList active;
        public int ActiveTime
        {
            set { activeTime = value; }
            get { return activeTime; }
        }

        public TreeNode tn
        {
            set { treenode = value; }
            get { return treenode; }
        }
        public System.Collections.ArrayList Active { get { return active; } }
        public System.Collections.ArrayList Inactive { get { return inactive; } }
        System.Collections.ArrayList inactive;
        string compname, username;
        public string Compname { get { return compname; } set { compname = value; } }
        public string Username { get { return username; } set { username = value; } }
        ComputerData() { }
        public ComputerData(string compname, string username)
        {
            this.compname = compname;
            this.username = username;
            active = new System.Collections.ArrayList();
            inactive = new System.Collections.ArrayList();
            activeTime = 0;
        }

        /// <summary>
        /// adds a new file to the folder structure, under the computer
        /// </summary>
        /// <param name="nd"></param>
        public void AddNode(NodeData nd)
        {
            active.Add(nd);
            // A directory's size stays null, so this check keeps the implicit long conversion from
            // failing on it, and directories add nothing to the total.
            if (!nd.IsDirectory)
                total_transfer += nd.size;
        }
        public void RemoveNode(NodeData nd)
        {
            active.Remove(nd);
            inactive.Add(nd);
            nd.Disconnected();
        }

        /// <summary>
        /// sets everything in the computer to non-active
        /// </summary>
        public override void Disconnected()
        {
            // Nodes are moved by index and active is cleared only after the loop, since removing
            // entries inside the loop would shift the remaining indexes.
            for (int i = 0; i < active.Count; ++i)
            {
                ((NodeData)active[i]).Disconnected();
                inactive.Add(active[i]);
            }
            active.Clear();
            base.Disconnected();
        }
    }

    [Serializable()]
    class NodeData : Data
    {
        readonly System.IO.FileSystemInfo fsi;
        public readonly fileSize size;
        readonly bool isDirectory;
        readonly string path;
        System.Windows.Forms.ListViewItem listViewItem;
        ComputerData computerdata;
        public bool IsDirectory { get { return isDirectory; } }
        public string Path { get { return path; } }
        public System.Windows.Forms.ListViewItem lvi
        {
            get { return listViewItem; }
            set { listViewItem = value; }
        }
        public ComputerData cd { get { return computerdata; } }

        NodeData() { }
        public NodeData(string path, ComputerData cd)
        {
            this.path = path;
            computerdata = cd;
            // GetAttributes throws for a path that does not exist, so a NodeData can only be built
            // for a path present at construction time.
            System.IO.FileAttributes fa = System.IO.File.GetAttributes(path);
            if ((fa & System.IO.FileAttributes.Directory) != 0)
            {
                isDirectory = true;
                fsi = new System.IO.DirectoryInfo(path);
            }
            else
            {
                isDirectory = false;
                fsi = new System.IO.FileInfo(path);
                // Only files get a size; for a directory this field stays null.
                size = new fileSize(((FileInfo)fsi).Length);
            }
        }
    }


    class DataTest
    {
        public static void Main()
        {
            ComputerData cd = new ComputerData("WORKSTATION01", "SAMPLEUSER");
            NodeData nc = new NodeData(@"D:\inbox", cd);
            cd.AddNode(nc);
            cd.AddNode(new NodeData(@"D:\inbox\image01.jpg", cd));


            // Active[0] is the inbox directory because it was added first, so after this Active
            // holds only the jpg and Inactive holds the inbox.
            cd.RemoveNode((NodeData)cd.Active[0]); //should move inbox from active to inactive


            Console.WriteLine("Active Files:");
            foreach (NodeData nd in cd.Active)
            {
                Console.WriteLine("\t{0}", nd.Path);
            }


            // Disconnected moves the jpg to Inactive after the inbox, so the loop below prints the
            // inbox first, then the jpg.
            cd.Disconnected(); //should move jpg from active to inactive

            Console.WriteLine("Disconnected.");
            Console.WriteLine("Inactive files in cd:");
            foreach (NodeData nd in cd.Inactive)
            {
                Console.WriteLine("\t{0}", nd.Path);
            }
        }
    }
}
