/*
 * Installs and updates an unpacked browser extension under the user's local application data
 * folder, from a package embedded in the executable or from a download. Both paths read release
 * data, check its signature in Verify against an embedded public key, then pass the package bytes
 * to Apply. Apply compares versions, checks size and hash, extracts into a staging folder and
 * swaps it into place. Sync holds a lock file around that whole sequence. The Setup window runs
 * Sync on a worker thread and writes or removes a per-user Run entry that starts a copied helper
 * with --update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Release metadata parsed from JSON; signature is base64 and covers version, size and sha256
/// together, as assembled in Verify.
/// </summary>
internal sealed class Release
{
	public string version { get; set; }
	public int size { get; set; }
	public string sha256 { get; set; }
	public string signature { get; set; }
}

internal static class Packages
{
	internal static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALRELOR", "Adblock");
	internal static readonly string Extension = Path.Combine(Root, "Chromium");
	internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
	/// <summary>
	/// The environment variable overrides the default origin; suffixes are appended by plain
	/// concatenation, so the value must end with a slash.
	/// </summary>
	internal static readonly string Origin = Environment.GetEnvironmentVariable("GALRELOR_ADBLOCK_ORIGIN") ?? "https://galrelor.example/adblock/";
	/// <summary>
	/// 8 * 1024 * 1024 = 8,388,608 bytes, the largest package size a release may declare.
	/// </summary>
	private const int MaxPackage = 8 * 1024 * 1024;

	internal static Stream Resource(string name)
	{
		return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
	}

	internal static string Read(Stream s)
	{
		using (StreamReader r = new StreamReader(s)) { return r.ReadToEnd(); }
	}

	/// <summary>
	/// Shape checks run before the signature check, so a malformed document fails early. The
	/// version must be three dot-separated numbers of at most five digits with no leading zeros,
	/// size must be 1..MaxPackage, and sha256 must be 64 lowercase hex characters.
	/// </summary>
	internal static Release Verify(string doc)
	{
		Release release = Json.Deserialize<Release>(doc);
		if (release == null || !Regex.IsMatch(release.version ?? "", @"\A(?:0|[1-9][0-9]{0,4})(?:\.(?:0|[1-9][0-9]{0,4})){2}\z") ||
			release.size <= 0 || release.size > MaxPackage || !Regex.IsMatch(release.sha256 ?? "", @"\A[0-9a-f]{64}\z")) {
			throw new InvalidDataException("Ungültige Versionsdaten.");
		}
		// The signed text is a fixed prefix line followed by version, size and hash, one per line.
		// Example: "1.4.10", 5000, hash h gives prefix\n1.4.10\n5000\nh. Invariant culture keeps
		// the size digits free of locale formatting.
		string message = "galrelor-adblock/chromium/v1\n" + release.version + "\n" +
			release.size.ToString(CultureInfo.InvariantCulture) + "\n" + release.sha256;
		using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(
			new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey })) {
			rsa.FromXmlString(Read(Resource("public.xml")));
			if (!rsa.VerifyData(Encoding.UTF8.GetBytes(message), "SHA256",
				Convert.FromBase64String(release.signature))) {
				throw new InvalidDataException("Update-Signatur ungültig.");
			}
		}
		return release;
	}

	/// <summary>
	/// Returns at most limit bytes or throws.
	/// </summary>
	private static byte[] Download(string suffix, int limit)
	{
		HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Origin + suffix);
		// Only the configured origin is ever fetched. A redirect response fails the OK check below.
		request.AllowAutoRedirect = false;
		request.Timeout = 20000;
		request.ReadWriteTimeout = 20000;
		using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
		using (Stream source = response.GetResponseStream())
		using (MemoryStream buffer = new MemoryStream()) {
			// ContentLength is -1 when the server sends no length, which passes this check, so the
			// read loop below enforces the limit as well.
			if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit) {
				throw new InvalidDataException("Download ungültig.");
			}
			byte[] chunk = new byte[16384];
			int count;
			while ((count = source.Read(chunk, 0, chunk.Length)) > 0) {
				// The check happens before each write, so the buffer never holds more than limit
				// bytes.
				if (buffer.Length + count > limit) { throw new InvalidDataException("Download zu groß."); }
				buffer.Write(chunk, 0, count);
			}
			return buffer.ToArray();
		}
	}

	/// <summary>
	/// A missing manifest yields 0.0.0, so any valid release counts as newer. A manifest with a
	/// different name throws, so Apply never replaces or deletes a folder that is not this
	/// extension.
	/// </summary>
	private static Version Installed(string dir)
	{
		string manifestPath = Path.Combine(dir, "manifest.json");
		if (!File.Exists(manifestPath)) { return new Version(0, 0, 0); }
		var manifest = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(manifestPath));
		if (!object.Equals(manifest["name"], "GALRELOR Adblock")) { throw new InvalidDataException("Unerwarteter Erweiterungsordner."); }
		return new Version((string)manifest["version"]);
	}

	/// <summary>
	/// Walks only directories and throws on the first reparse point found, so the recursive delete
	/// in Clear cannot follow a junction out of the tree.
	/// </summary>
	private static void CheckTree(string dir)
	{
		if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) { throw new IOException("Unerwartete Ordnerumleitung."); }
		foreach (string child in Directory.GetDirectories(dir)) { CheckTree(child); }
	}

	private static void Clear(string dir)
	{
		if (Directory.Exists(dir)) {
			CheckTree(dir);
			Directory.Delete(dir, true);
		}
	}

	internal static void Apply(Release r, byte[] bytes, string root)
	{
		string active = Path.Combine(root, "Chromium"), previous = Path.Combine(root, "previous"), staging = Path.Combine(root, "staging");
		Directory.CreateDirectory(root);
		if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) { throw new IOException("Unerwartete Ordnerumleitung."); }
		// If an earlier run stopped after moving active to previous but before moving staging into
		// place, the previous copy is restored first.
		if (!Directory.Exists(active) && Directory.Exists(previous)) { Directory.Move(previous, active); }
		// Version compares numerically: 1.4.10 is newer than 1.4.9, where a string comparison
		// would say the opposite.
		if (new Version(r.version) <= Installed(active)) { return; }
		using (SHA256 sha = SHA256.Create())
		{
			// BitConverter gives uppercase hex joined by dashes, such as "AB-0F"; stripping dashes
			// and lowering matches the lowercase format required by Verify.
			string hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
			if (bytes.Length != r.size || hash != r.sha256) { throw new InvalidDataException("Paketprüfung fehlgeschlagen."); }
		}
		Clear(staging);
		Directory.CreateDirectory(staging);
		try {
			using (ZipArchive archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read)) {
			if (archive.Entries.Count > 256) { throw new InvalidDataException("Ungültiges Paket."); }
			long total = 0;
			foreach (ZipArchiveEntry entry in archive.Entries) {
				string[] parts = entry.FullName.Split('/');
				// Each path segment must start with a letter, digit, underscore or dash. This
				// rejects "..", empty segments from leading or trailing slashes, and directory
				// entries ending in "/". The total uses each entry's declared length, capped at 24
				// MiB.
				if (parts.Any(s => !Regex.IsMatch(s, @"\A[A-Za-z0-9_-][A-Za-z0-9_.-]*\z")) || (total += entry.Length) > 24*1024*1024) { throw new InvalidDataException("Ungültiger Paketeintrag."); }
				string output = Path.Combine(staging, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
				Directory.CreateDirectory(Path.GetDirectoryName(output));
				// CreateNew throws if an entry repeats a path already written, including names
				// differing only in case on Windows.
				using (Stream input = entry.Open(), file = new FileStream(output, FileMode.CreateNew)) { input.CopyTo(file); }
			}
			}
			// The extracted manifest must carry the exact signed version, so a hash-correct
			// archive whose manifest claims another version is not installed.
			if (Installed(staging) != new Version(r.version)) { throw new InvalidDataException("Versionsnummer stimmt nicht überein."); }
			Clear(previous);
			// Swap order: active becomes previous, then staging becomes active. If the second move
			// fails, previous is moved back so an installed copy remains.
			if (Directory.Exists(active)) { Directory.Move(active, previous); }
			try { Directory.Move(staging, active); } catch { if (Directory.Exists(previous)) { Directory.Move(previous, active); } throw; }
			Clear(previous);
		} finally { Clear(staging); }
	}

	/// <summary>
	/// The lock file is opened with FileShare.None, so a concurrent run fails to open it and throws
	/// instead of swapping folders at the same time.
	/// </summary>
	internal static string Sync(bool online)
	{
		Directory.CreateDirectory(Root);
		using (FileStream gate = new FileStream(Path.Combine(Root, "setup.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
		{
			if (online)
			{
				string doc = Encoding.UTF8.GetString(Download("windows/update.json", 8192));
				Release release = Verify(doc);
				// Comparing before the package download skips fetching the zip when nothing is
				// newer; Apply repeats the comparison itself.
				if (new Version(release.version) > Installed(Extension)) {
					// The download limit is the signed size, and Apply rechecks the exact length
					// and hash.
					Apply(release, Download("windows/" + release.version + "/chromium.zip", release.size), Root);
				}
			}
			else
			{
				// The offline path goes through the same signature and hash checks, using the
				// release data bundled as resources.
				Release release = Verify(Read(Resource("release.json")));
				using (Stream bundled = Resource("extension.zip"))
				using (MemoryStream mem = new MemoryStream()) {
					bundled.CopyTo(mem);
					Apply(release, mem.ToArray(), Root);
				}
			}
			return Installed(Extension).ToString();
		}
	}
}

internal sealed class Setup : Form
{
	private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
	private const string RunName = "GALRELOR Adblock Updates";
	private readonly CheckBox automatic = new CheckBox { Text = "Bei jeder Windows-Anmeldung nach Updates suchen", AutoSize = true };
	private readonly Label state = new Label { AutoSize = true, MaximumSize = new Size(520, 0) };
	private readonly FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
		WrapContents = false, AutoScroll = true, Padding = new Padding(17) };
	private readonly TextBox folder = new TextBox { Width = 490, ReadOnly = true, Text = Packages.Extension };
	/// <summary>
	/// The helper name includes the product version, so each version gets its own copy and an
	/// existing copy is reused.
	/// </summary>
	private static string Helper { get { return Path.Combine(Packages.Root, "Setup-" + Application.ProductVersion + ".exe"); } }

	private static bool UpdatesEnabled()
	{
		using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey)) { return key != null && key.GetValue(RunName) != null; }
	}

	/// <summary>
	/// Disabling deletes the Run value without throwing if it is absent. Enabling copies the
	/// running executable to the helper path once and registers it quoted with --update.
	/// </summary>
	private static void Configure(bool enable)
	{
		using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey)) {
			if (!enable) { key.DeleteValue(RunName, false); return; }
			if (!File.Exists(Helper)) { File.Copy(Application.ExecutablePath, Helper, false); }
			key.SetValue(RunName, "\"" + Helper + "\" --update");
		}
	}

	private Setup()
	{
		Text = "GALRELOR Adblock · Windows-Setup";
		Font = new Font("Segoe UI", 10);
		ClientSize = new Size(555, 365);
		MinimumSize = new Size(480, 380);
		StartPosition = FormStartPosition.CenterScreen;
		Controls.Add(panel);
		panel.Controls.Add(new Label { Text = "GALRELOR Adblock   " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3), Font = new Font(Font, FontStyle.Bold), AutoSize = true });
		panel.Controls.Add(new Label { Text = "Wähle den Browser. Das Setup entpackt die Erweiterung für dein Windows-Konto und öffnet die Erweiterungsseite.",
			MaximumSize = new Size(500, 0), AutoSize = true });
		// On a first install the option defaults to on; otherwise it reflects whether the Run
		// value currently exists.
		automatic.Checked = File.Exists(Path.Combine(Packages.Extension, "manifest.json")) ? UpdatesEnabled() : true;
		panel.Controls.Add(automatic);
		FlowLayoutPanel installButtons = new FlowLayoutPanel { AutoSize = true };
		panel.Controls.Add(installButtons);
		AddButton("Chrome einrichten", () => Install(false), installButtons);
		AddButton("Edge einrichten", () => Install(true), installButtons);
		AddButton("Updates prüfen", () => Install(null), installButtons);
		panel.Controls.Add(state);
		panel.Controls.Add(folder);
		FlowLayoutPanel packageButtons = new FlowLayoutPanel { AutoSize = true };
		panel.Controls.Add(packageButtons);
		AddButton("Ordnerpfad kopieren", () => {
			try { Clipboard.SetText(folder.Text); }
			catch { folder.Focus(); folder.SelectAll(); }
		}, packageButtons);
		AddButton("Update-Einstellung speichern", () => {
			try {
				Directory.CreateDirectory(Packages.Root);
				Configure(automatic.Checked);
				state.Text = automatic.Checked ? "Automatische Updates aktiviert." : "Automatische Updates ausgeschaltet.";
			} catch (Exception ex) { state.Text = ex.Message; }
		}, packageButtons);
		state.Text = "Bei automatischen Updates wird das Erweiterungspaket bei der Anmeldung geprüft. Die neue Version wird beim nächsten vollständigen Browserstart geladen.";
	}

	private void AddButton(string label, Action click, FlowLayoutPanel parent)
	{
		Button button = new Button { Text = label, AutoSize = true, Padding = new Padding(4) };
		button.Click += delegate { click(); };
		parent.Controls.Add(button);
	}

	private void OpenBrowser(bool edge)
	{
		string tail = edge ? @"Microsoft\Edge\Application\msedge.exe" : @"Google\Chrome\Application\chrome.exe";
		Environment.SpecialFolder[] roots = { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.LocalApplicationData };
		// Roots are tried in order, and the first location where the executable exists wins.
		string exe = roots.Select(p => Path.Combine(Environment.GetFolderPath(p), tail)).FirstOrDefault(File.Exists);
		if (exe == null) { throw new IOException("Dieser Browser wurde auf dem PC nicht gefunden."); }
		Process.Start(new ProcessStartInfo(exe, edge ? "edge://extensions/" : "chrome://extensions/") { UseShellExecute = false });
	}

	/// <summary>
	/// null means an online update check; true or false installs the bundled package, then opens
	/// that browser's extensions page. The panel stays disabled while the call runs, so no second
	/// install starts meanwhile. Exceptions end up in the status label because this method is async
	/// void.
	/// </summary>
	private async void Install(bool? edge)
	{
		panel.Enabled = false;
		try {
			string version = await Task.Run(() => Packages.Sync(edge == null));
			// This runs after the await on the UI thread, so the Run entry follows the checkbox
			// after every successful install or update.
			Configure(automatic.Checked);
			if (edge == null) {
				state.Text = "Version " + version + " liegt bereit. Für aktualisierte Dateien den Browser vollständig neu starten.";
			} else {
				OpenBrowser(edge.Value);
				folder.SelectAll();
				state.Text = "Version " + version + " liegt bereit. Im Browser Entwicklermodus einschalten, „Entpackte Erweiterung laden“ wählen und den Ordner unten auswählen.";
			}
		} catch (Exception ex) {
			state.Text = ex.Message;
		} finally {
			panel.Enabled = true;
		}
	}

	[STAThread]
	private static int Main(string[] args)
	{
		ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
		// Only a single --update argument selects the silent mode used by the Run entry; the exit
		// code is 0 on success and 1 on any failure.
		if (args.Length == 1 && args[0] == "--update") {
			try { Packages.Sync(true); return 0; } catch { return 1; }
		}
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		Application.Run(new Setup());
		return 0;
	}
}
