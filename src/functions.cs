using System;
using System.Xml.Serialization;
using System.CodeDom.Compiler;

namespace talnoza.FilesManager {
	/// <summary>
	/// Definición de delegados
	/// </summary>
	public delegate void fileProcess(String action, String filename, Int32 current, Int32 max);

	[Serializable]
	[XmlType(Namespace = "http://dev.talnoza.net/xsd/file-compare.xsd")]
	[GeneratedCode("System.Xml", "4.0.30319.33440")]
	public enum e_md5 {
		different,

		equal,

		unknow,
	}

	[Serializable]
	[XmlType(Namespace = "http://dev.talnoza.net/xsd/file-compare.xsd")]
	[GeneratedCode("System.Xml", "4.0.30319.33440")]
	public enum e_datetime {
		older,

		newer,

		equal,

		unknow,
	}

	[Serializable]
	[XmlType(Namespace = "http://dev.talnoza.net/xsd/file-compare.xsd")]
	[GeneratedCode("System.Xml", "4.0.30319.33440")]
	public enum e_size {
		major,
		minor,
		equal,
		unknow,
	}

	[Serializable]
	[GeneratedCode("System.Xml", "4.0.30319.33440")]
	[XmlType(Namespace = "http://dev.talnoza.net/xsd/file-compare.xsd")]
	public enum e_file {
		@new,
		erased,
		different,
		equal,
		unknow
	}


}
