// Stand-in for the update web service (Main.asmx), which can't be had here. It serves the
// folder given as --data: <data>/<AppId>/ holds an application's files (<data>/<AppId>/<debug>/
// when a debug path is given), <data>/<AppId>.xml its plug-ins and programs (a cUpdate), and
// every file of <data> can be downloaded over HTTP. Uploads are saved as <data>/<CustId>_<AppId>.zip.
using System.Security.Cryptography;
using System.ServiceModel;
using System.Xml.Serialization;
using MelmeRel.soapUpdate;
using Microsoft.Extensions.FileProviders;
using SoapCore;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSoapCore();
builder.Services.AddHttpContextAccessor();
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSession();
builder.Services.AddSingleton<UpService>();

var app = builder.Build();
app.UseSession();
((IApplicationBuilder)app).UseSoapEndpoint<UpService>("/Main.asmx", new SoapEncoderOptions(), SoapSerializer.XmlSerializer);
// Requests are answered from the --data folder as the server's runtime configuration gives it, so
// the tests can point it at a temporary folder.
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(UpService.Data(app.Configuration)), ServeUnknownFileTypes = true });
app.Run();

[ServiceContract(Namespace = "http://tempuri.org/")]
public class UpService(IConfiguration configuration, IHttpContextAccessor context)
{
	// the upload chunks of each client session
	static readonly Dictionary<string, SortedList<int, byte[]>> uploads = new();

	public static string Data(IConfiguration configuration) => Path.GetFullPath(configuration["data"] ?? "data");

	string AppDir(int AppId, string debug) => Path.Combine(Data(configuration), AppId.ToString(), debug ?? "");

	[OperationContract(Action = "http://tempuri.org/GetUpdate")]
	public cUpdate GetUpdate(int AppId, string debug)
	{
		string xml = Path.Combine(Data(configuration), AppId + ".xml");
		cUpdate update = new cUpdate();
		if (File.Exists(xml))
			using (var reader = File.OpenRead(xml))
				update = (cUpdate)new XmlSerializer(typeof(cUpdate), "http://tempuri.org/").Deserialize(reader);
		string dir = AppDir(AppId, debug);
		update.Files = !Directory.Exists(dir) ? [] : Directory.GetFiles(dir).Select(file =>
		{
			// the time to the microsecond, as Mono keeps file times
			DateTime time = File.GetLastWriteTime(file);
			return new cFile
			{
				Name = Path.GetFileName(file),
				MD5HASH = Convert.ToHexString(MD5.HashData(File.ReadAllBytes(file))),
				LastWriteTime = time.AddTicks(-(time.Ticks % 10)),
			};
		}).ToArray();
		return update;
	}

	[OperationContract(Action = "http://tempuri.org/GetFile")]
	public byte[] GetFile(int AppId, string debug, string FileName)
	{
		var packed = new MemoryStream();
		using (var gzip = new System.IO.Compression.GZipStream(packed, System.IO.Compression.CompressionMode.Compress))
			gzip.Write(File.ReadAllBytes(Path.Combine(AppDir(AppId, debug), Path.GetFileName(FileName))));
		return packed.ToArray();
	}

	[OperationContract(Action = "http://tempuri.org/UploadStart")]
	public void UploadStart(string CustId, string AppId)
	{
		var session = context.HttpContext.Session;
		session.SetString("name", CustId + "_" + AppId + ".zip");
		lock (uploads)
			uploads[session.Id] = new SortedList<int, byte[]>();
	}

	[OperationContract(Action = "http://tempuri.org/UploadData")]
	public void UploadData(int Pos, byte[] Data)
	{
		lock (uploads)
			uploads[context.HttpContext.Session.Id][Pos] = Data;
	}

	[OperationContract(Action = "http://tempuri.org/UploadEnd")]
	public void UploadEnd()
	{
		var session = context.HttpContext.Session;
		SortedList<int, byte[]> chunks;
		lock (uploads)
			uploads.Remove(session.Id, out chunks);
		File.WriteAllBytes(Path.Combine(Data(configuration), session.GetString("name")), chunks.Values.SelectMany(chunk => chunk).ToArray());
	}
}
