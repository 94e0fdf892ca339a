/*
 * Tests the binary store and the console data test. The first test round-trips a value, expects
 * IOException from the wrong mode or a missing file, and expects a ComputerData holding a 3 GB
 * file to write but not read back. The second runs DataTest.Main in a fresh working folder and
 * checks its console output.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Syrezo.BinaryIO;
using Xunit;
using static nwElite.Tests.Util;

namespace nwElite.Tests
{
	public class DataTests
	{
		[Fact]
		public void BinaryIOReadsBackWhatItWroteAndRefusesTheWrongMode()
		{
			string file = Path.Combine(TempDir(), "x.dat");
			BinaryIO.Write(42, file);
			Assert.Equal(42, BinaryIO.Read(file));

			BinaryIO writer = new BinaryIO(file, BinaryMode.Write);
			Assert.Throws<IOException>(() => writer.Read());
			writer.Close();
			BinaryIO reader = new BinaryIO(file, BinaryMode.Read);
			Assert.Throws<IOException>(() => reader.Write(1));
			reader.Close();
			Assert.ThrowsAny<IOException>(() => BinaryIO.Read(file + ".missing"));

			// a computer's data, with a file over 2 GB, is written whole, but only primitive values are read back
			ComputerData cd = new ComputerData("pc", "user");
			string big = Path.Combine(TempDir(), "big.bin");
			using (FileStream fs = File.Create(big))
				fs.SetLength(3L << 30);
			cd.AddNode(new NodeData(big, cd));
			// 3L << 30 is 3,221,225,472 bytes, more than Int32.MaxValue, so the node's size keeps
			// a value an int could not.
			Assert.Equal(3L << 30, ((NodeData)cd.Active[0]).size.bytes);
			BinaryIO.Write(cd, file);
			Assert.Throws<SerializationException>(() => BinaryIO.Read(file));
		}

		[Fact]
		public void DataTestMovesFilesFromActiveToInactive()
		{
			string dir = TempDir();
			// Where '/' is the separator, D:\inbox is one relative name, so this creates a folder
			// of that name inside dir.
			Directory.CreateDirectory(Path.Combine(dir, @"D:\inbox"));
			File.WriteAllText(Path.Combine(dir, @"D:\inbox\image01.jpg"), "");
			Directory.SetCurrentDirectory(dir);
			StringWriter output = new StringWriter();
			TextWriter stdout = Console.Out;
			Console.SetOut(output);
			try
			{
				DataTest.Main();
			}
			finally
			{
				Console.SetOut(stdout);
			}
			// Turns Windows line endings into '\n' so the expected text matches either newline
			// style.
			string text = output.ToString().Replace("\r\n", "\n");
			Assert.Contains("Active Files:\n\tD:\\inbox\\image01.jpg\nDisconnecting!", text);
			Assert.EndsWith("Inactive files in cd:\n\tD:\\inbox\n\tD:\\inbox\\image01.jpg\n", text);
		}
	}
}
