using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;

namespace Syrezo.BinaryIO
{
    /// <summary>
    /// Wraps one file stream with a BinaryFormatter. Each instance is either for reading or for
    /// writing, fixed at construction.
    /// </summary>
    public class BinaryIO
    {
        private Stream stream;
        private BinaryFormatter bf;
        private BinaryMode bm;
        private bool isOpen;   //  flags to show if the file\buffer is open
        public bool IsOpen
        {
            get
            {
                return isOpen;
            }
        }

        private BinaryIO()
        {

        }
        public BinaryIO(string fileName, BinaryMode bm)
        //opens the file, needs to know if it's read or write
        {
            isOpen = false;
            this.bm = bm;
            try
            {
                // Read needs the file to exist already. Write creates the file, or truncates an
                // existing one to zero length.
                stream = File.Open(fileName, bm == BinaryMode.Read ? FileMode.Open : FileMode.Create);
            }
            catch (System.IO.IOException e)
            {
                if (alert_window)
                    MessageBox.Show(e.Message + "BinaryIO construnctor: could not open " + fileName);
                throw e;
            }
            bf = new BinaryFormatter();
            // Every type named in the stream goes through PrimitiveBinder, so Read only rebuilds
            // primitive values.
            bf.Binder = new PrimitiveBinder();
            isOpen = true;
        }

        public void Write(Object obj)
        {

            //this tests if file is open for reading, throws exception if it is.
            if (bm == BinaryMode.Read)
            {
                throw new System.IO.IOException("BinaryIO: attempt to Read from a write stream", null);
            }
            bf.Serialize(stream, obj);
        }
        public Object Read()
        {
            //this tests if file is open for writing, throws exception if it is.
            if (bm == BinaryMode.Write)
            {
                throw new System.IO.IOException("BinaryIO: attempt to Write to a Read stream", null);
            }
            return bf.Deserialize(stream);
        }
        public void Close()
        {
            stream.Close();
        }

        //static functions
        public static void Write(Object obj, string file)
        {
            BinaryIO bio = new BinaryIO(file, BinaryMode.Write);
            // Close runs even if Serialize throws, so the handle is released. A partly written
            // file stays on disk.
            try
            {
                bio.Write(obj);
            }
            finally
            {
                bio.Close();
            }
        }

        public static Object Read(string file)
        {
            BinaryIO bio = new BinaryIO(file, BinaryMode.Read);
            try
            {
                return bio.Read();
            }
            finally
            {
                bio.Close();
            }
        }
        private static bool alert_window = false;	 // this determines if a window will appear when the file reading\writing fails

        // reading gives back primitive values (int, bool, ...) only, so a file can't have other types made
        private class PrimitiveBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Looks only in the core library and ignores assemblyName, so a name from any
                // other assembly comes back null and is refused.
                Type type = typeof(Object).Assembly.GetType(typeName);
                if (type == null || !type.IsPrimitive)
                    throw new SerializationException("BinaryIO: type not allowed: " + typeName);
                return type;
            }
        }

    }
}
