// Stand-in for the update server, which is not on this machine. It offers the extension files of
// one folder as a signed release: the version comes from the folder's manifest.json, the package
// is the folder zipped, and the metadata is signed with stubs/release-key.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

internal static class UpdateServer
{
	private static int Main(string[] args)
	{
		if (args.Length != 2) { Console.Error.WriteLine("Aufruf: UpdateServer.exe http://127.0.0.1:8123/adblock/ ORDNER"); return 2; }
		string dir = Path.GetFullPath(args[1]).TrimEnd(Path.DirectorySeparatorChar);
		JavaScriptSerializer json = new JavaScriptSerializer();
		string version = (string)json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(dir, "manifest.json")))["version"];
		byte[] package;
		using (MemoryStream buffer = new MemoryStream()) {
			using (ZipArchive archive = new ZipArchive(buffer, ZipArchiveMode.Create, true)) {
				foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) {
					string name = file.Substring(dir.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
					using (Stream input = File.OpenRead(file), output = archive.CreateEntry(name).Open()) { input.CopyTo(output); }
				}
			}
			package = buffer.ToArray();
		}
		string sha256;
		using (SHA256 sha = SHA256.Create()) { sha256 = BitConverter.ToString(sha.ComputeHash(package)).Replace("-", "").ToLowerInvariant(); }
		// The same message that Packages.Verify checks in Setup.cs.
		string message = "galrelor-adblock/chromium/v1\n" + version + "\n" + package.Length + "\n" + sha256;
		string signature;
		using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey })) {
			rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "release-key.xml")));
			signature = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(message), "SHA256"));
		}
		byte[] update = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> {
			{ "version", version }, { "size", package.Length }, { "sha256", sha256 }, { "signature", signature } }));

		HttpListener listener = new HttpListener();
		listener.Prefixes.Add(args[0]);
		listener.Start();
		Console.WriteLine("Version " + version + " unter " + args[0]);
		string path = new Uri(args[0]).AbsolutePath;
		while (true) {
			HttpListenerContext context = listener.GetContext();
			string wanted = context.Request.Url.AbsolutePath;
			byte[] body = wanted == path + "windows/update.json" ? update : wanted == path + "windows/" + version + "/chromium.zip" ? package : null;
			context.Response.StatusCode = body == null ? 404 : 200;
			body = body ?? new byte[0];
			context.Response.ContentLength64 = body.Length;
			context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
		}
	}
}
