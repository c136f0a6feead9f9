using System;
using System.IO;
using System.Linq;
using System.Text;

namespace talnoza.FilesManager
{
	/// <summary>
	/// Machine-wide set of library names; being a HashSet, duplicate names are kept once.
	/// </summary>
	public class Libraries : System.Collections.Generic.HashSet<System.String>
	{
		public void Save()
		{

			System.String pathName = System.IO.Path.Combine(
				System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
				@"talnoza\machine\winShell"
				);
			System.String filename = System.IO.Path.Combine(pathName, "libraries.dic");
			if (!System.IO.Directory.Exists(pathName)) System.IO.Directory.CreateDirectory(pathName);
			// Writes one name per line and replaces the whole file; set order is not preserved.
			File.WriteAllLines(filename, this.ToArray(), Encoding.UTF8);
		}
		public void Load()
		{
			System.String pathName = System.IO.Path.Combine(
				System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
				@"talnoza\machine\winShell"
				);
			System.String filename = System.IO.Path.Combine(pathName, "libraries.dic");

			if (!Directory.Exists(pathName)) Directory.CreateDirectory(pathName);
			// Cleared before the file check, so a missing file leaves the set empty.
			this.Clear();
			if (!File.Exists(filename))
				return;
			string[] libraries;
			using (StreamReader reader = new StreamReader(filename, Encoding.UTF8))
				libraries = reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
			if (libraries != null)
				foreach (string library in libraries)
					if (!System.String.IsNullOrWhiteSpace(library))
						this.Add(library);


		}
	}
}
