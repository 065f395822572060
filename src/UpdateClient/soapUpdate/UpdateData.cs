// Data classes of the update web service (Main.asmx); the stand-in server in stubs/UpdateServer compiles this file too
namespace MelmeRel.soapUpdate
{
	/// <summary>
	/// Answer of GetUpdate: the files, plug-ins and programs of an application
	/// </summary>
	[System.Xml.Serialization.XmlType(Namespace="http://tempuri.org/")]
	public class cUpdate
	{
		public cFile[] Files;
		public cPlugin[] Plugin;
		public cRun[] Run;
	}

	[System.Xml.Serialization.XmlType(Namespace="http://tempuri.org/")]
	public class cFile
	{
		public string Name;
		public string MD5HASH;
		public System.DateTime LastWriteTime;
	}

	[System.Xml.Serialization.XmlType(Namespace="http://tempuri.org/")]
	public class cPlugin
	{
		public string Name;
		public cIsInstalled[] IsInstalled;
		public string DownloadPfad;
		public cRun[] Run;
		public string Parameter;
	}

	/// <summary>
	/// A file (Type "file") or registry key (Type "reg") that shows that a plug-in is installed
	/// </summary>
	[System.Xml.Serialization.XmlType(Namespace="http://tempuri.org/")]
	public class cIsInstalled
	{
		public string Pfad;
		public string Type;
	}

	/// <summary>
	/// A program to run: Typ "File" or "assembly"
	/// </summary>
	[System.Xml.Serialization.XmlType(Namespace="http://tempuri.org/")]
	public class cRun
	{
		public string Name;
		public string Pfad;
		public string Parameter;
		public string Typ;
	}
}
