/*
 * Defines the XML shapes read and written by the file manager: a folder listing with size, dates
 * and MD5 for each file, the result of comparing a master listing against a replica, and the list
 * of products in a catalog. files, filescomparation and applications load through xmlFile, and the
 * first two also save through it; xmlFile runs a new XmlSerializer over a file stream on each
 * call. Every serialized type declares the same XML namespace, so a document only deserializes if
 * its elements carry that namespace. Dates stay strings until a getter parses them into UTC
 * values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;

namespace talnoza.FilesManager {
	/// <summary>
	/// Lista de archivos de una carpeta con su tamaño, fechas y firma MD5.
	/// </summary>
	[Serializable]
	[XmlType(Namespace = "http://dev.talnoza.net/xsd/file-compare.xsd")]
	[XmlRoot(Namespace = "http://dev.talnoza.net/xsd/file-compare.xsd", IsNullable = false)]
	public class files {
		[XmlElement("file")]
		public List<t_file> file = new List<t_file>();

		[XmlAttribute]
		public String id;

		[XmlAttribute]
		public String rem;

		[XmlAttribute]
		public String generated;

		/// <summary>
		/// Ubicación de los ZIP de los archivos; vacía para usar el catálogo.
		/// </summary>
		[XmlAttribute]
		public String url;

		public static files LoadFromFile(String fileName) {
			return xmlFile.Load<files>(fileName);
		}

		public void SaveToFile(String fileName) {
			xmlFile.Save(fileName, this);
		}

		/// <summary>
		/// Compares trimmed, lower-cased names, so "A.DLL " finds "a.dll"; the first match in list
		/// order wins and null means no entry has that name.
		/// </summary>
		public t_file getFileByName(String name) {
			foreach (t_file x in file)
				if (x.name.Trim().ToLower() == name.Trim().ToLower())
					return x;
			return null;
		}
	}

	[Serializable]
	[XmlType(Namespace = "http://dev.talnoza.net/xsd/file-compare.xsd")]
	public class t_file {
		[XmlAttribute]
		public String name;

		/// <summary>
		/// Size in bytes; the unsigned type keeps it non-negative.
		/// </summary>
		[XmlAttribute]
		public ulong size;

		[XmlAttribute]
		public String creation;

		[XmlAttribute]
		public String modified;

		[XmlAttribute]
		public String accessed;

		[XmlAttribute]
		public String md5;

		/// <summary>
		/// The getters parse on every call, so a malformed stored date only fails when it is read,
		/// not when the list is loaded.
		/// </summary>
		public DateTime getCreation() {
			return xmlFile.ToDateTime(creation);
		}

		public DateTime getModified() {
			return xmlFile.ToDateTime(modified);
		}

		public DateTime getAccessed() {
			return xmlFile.ToDateTime(accessed);
		}
	}

	/// <summary>
	/// Resultado de comparar una lista maestra contra una réplica.
	/// </summary>
	[Serializable]
	[XmlType(Namespace = "http://dev.talnoza.net/xsd/file-compare.xsd")]
	[XmlRoot(Namespace = "http://dev.talnoza.net/xsd/file-compare.xsd", IsNullable = false)]
	public class filescomparation {
		[XmlElement("file")]
		public List<t_file_compare> file = new List<t_file_compare>();

		[XmlAttribute]
		public String id;

		[XmlAttribute]
		public String timestamp;

		[XmlAttribute]
		public String id_master;

		[XmlAttribute]
		public String id_replica;

		public static filescomparation LoadFromFile(String fileName) {
			return xmlFile.Load<filescomparation>(fileName);
		}

		public void SaveToFile(String fileName) {
			xmlFile.Save(fileName, this);
		}
	}

	[Serializable]
	[XmlType(Namespace = "http://dev.talnoza.net/xsd/file-compare.xsd")]
	public class t_file_compare {
		[XmlAttribute]
		public String name;

		[XmlAttribute]
		public e_datetime creation;

		[XmlAttribute]
		public e_datetime modified;

		[XmlAttribute]
		public e_datetime accessed;

		[XmlAttribute]
		public e_size size;

		[XmlAttribute]
		public e_md5 md5;

		[XmlAttribute]
		public e_file status;
	}

	/// <summary>
	/// Productos disponibles en el catálogo.
	/// </summary>
	[Serializable]
	[XmlType(Namespace = "http://dev.talnoza.net/xsd/file-compare.xsd")]
	[XmlRoot(Namespace = "http://dev.talnoza.net/xsd/file-compare.xsd", IsNullable = false)]
	public class applications {
		[XmlElement("application")]
		public List<t_application> application = new List<t_application>();

		public static applications LoadFromFile(String fileName) {
			return xmlFile.Load<applications>(fileName);
		}
	}

	[Serializable]
	[XmlType(Namespace = "http://dev.talnoza.net/xsd/file-compare.xsd")]
	public class t_application {
		[XmlAttribute]
		public String id;

		[XmlAttribute]
		public String name;
	}

	/// <summary>
	/// Lectura y escritura de las listas en XML.
	/// </summary>
	internal static class xmlFile {
		/// <summary>
		/// File.OpenRead throws if the file is missing, and the stream is closed even when
		/// deserialization fails.
		/// </summary>
		public static T Load<T>(String fileName) {
			using (FileStream fs = File.OpenRead(fileName))
				return (T)new XmlSerializer(typeof(T)).Deserialize(fs);
		}

		public static void Save<T>(String fileName, T list) {
			// File.Create truncates an existing file, so a save fully replaces the previous list.
			using (FileStream fs = File.Create(fileName))
				new XmlSerializer(typeof(T)).Serialize(fs, list);
		}

		/// <summary>
		/// Convierte una fecha "yyyy-MM-ddTHH:mm:ssZ" a DateTime en UTC.
		/// </summary>
		public static DateTime ToDateTime(String value) {
			// The trailing Z is matched as a plain character and carries no zone, so
			// AssumeUniversal is what marks the value as UTC, and AdjustToUniversal keeps it from
			// being turned into local time; any other layout throws FormatException.
			return DateTime.ParseExact(value, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
		}
	}
}
