/*
 * Keeps a set of library name strings and stores them in libraries.dic under Tools.basePath as
 * UTF-8 text, one name per line. Save writes the current set. Load clears the set before reading,
 * so unsaved entries are lost, and a missing file leaves it empty. The set collapses duplicate
 * names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace talnoza.FilesManager
{
	public class Libraries : HashSet<string>
	{
		public void Save()
		{

			string pathName = Tools.basePath;
			string filename = Path.Combine(pathName, "libraries.dic");
			if (!Directory.Exists(pathName)) Directory.CreateDirectory(pathName);
			File.WriteAllLines(filename, this.ToArray(), Encoding.UTF8);
		}
		public void Load()
		{
			string pathName = Tools.basePath;
			string filename = Path.Combine(pathName, "libraries.dic");

			if (!Directory.Exists(pathName)) Directory.CreateDirectory(pathName);
			this.Clear();
			if (!File.Exists(filename))
				return;
			string[] libraries;
			// Splitting on both '\r' and '\n' handles either line ending. Whitespace-only lines
			// are skipped below.
			using (StreamReader reader = new StreamReader(filename, Encoding.UTF8))
				libraries = reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
			if (libraries != null)
				foreach (string library in libraries)
					if (!String.IsNullOrWhiteSpace(library))
						this.Add(library);


		}
	}
}
