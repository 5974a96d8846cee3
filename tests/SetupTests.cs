/*
 * Tests drive the Setup window and the Packages code against a throwaway home folder, so that the
 * registry, the extension folder and the fake browsers all live under one temporary path. The
 * static constructor picks a free loopback port and sets HOME, XDG_DATA_HOME and
 * GALRELOR_ADBLOCK_ORIGIN before anything reads them, and each test's constructor wipes that
 * folder again. Window tests create Setup through reflection, press buttons with Click and read
 * back its private state label. Update tests start UpdateServer.exe under mono on the probed
 * origin and run Setup.exe --update as its own process, while the Verify and Apply tests call
 * Packages directly with hand-built zips and Release records.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The window, the registry and the extension folder are shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SetupTests
{
	/// <summary>
	/// Per-user Run key; RunEntry reads the value named RunName from it to see whether updates
	/// start at login.
	/// </summary>
	private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
	private const string RunName = "GALRELOR Adblock Updates";
	/// <summary>
	/// A fresh GUID per test run keeps parallel runs on one machine from sharing a home folder.
	/// </summary>
	private static readonly string Home = Path.Combine(Path.GetTempPath(), "galrelor-tests-" + Guid.NewGuid().ToString("N"));
	private static readonly string Origin;
	/// <summary>
	/// The fake browser, UpdateServer.exe and Setup.exe are all expected next to the test assembly.
	/// </summary>
	private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

	// Mono reads HOME (and keeps its registry under it) and XDG_DATA_HOME when Packages and the
	// registry are first touched, so they are set before anything else.
	static SetupTests()
	{
		// Binding port 0 lets the system pick a free loopback port; it is read and the listener
		// stopped so that UpdateServer can bind it later.
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		Origin = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/adblock/";
		probe.Stop();
		// Processes started later with UseShellExecute off, the server and Setup.exe --update,
		// inherit these variables.
		Environment.SetEnvironmentVariable("HOME", Home);
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "share"));
		Environment.SetEnvironmentVariable("GALRELOR_ADBLOCK_ORIGIN", Origin);
	}

	public SetupTests()
	{
		// xUnit builds a new instance for every test, so each test starts with an empty home,
		// registry and extension folder.
		if (Directory.Exists(Home)) { Directory.Delete(Home, true); }
		Directory.CreateDirectory(Home);
	}

	private static string RunEntry()
	{
		// Gives null both when the key is missing and when the value is not set.
		using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey)) { return key == null ? null : (string)key.GetValue(RunName); }
	}

	private static Form Window()
	{
		// With this context, code that awaits on this thread resumes through the message loop that
		// Click pumps.
		SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
		// Passing true lets Activator reach a non-public parameterless constructor.
		Form form = (Form)Activator.CreateInstance(typeof(Setup), true);
		form.Show();
		return form;
	}

	/// <summary>
	/// Depth-first search: a match inside an earlier control wins over a later sibling, and null
	/// comes back when nothing matches.
	/// </summary>
	private static T Find<T>(Control parent, string text = null) where T : Control
	{
		foreach (Control c in parent.Controls) {
			if (c is T && (text == null || c.Text == text)) { return (T)c; }
			T inner = Find<T>(c, text);
			if (inner != null) { return inner; }
		}
		return null;
	}

	// Clicks a button and pumps messages until the window is enabled again, then returns the state line.
	private static string Click(Form form, string button)
	{
		Find<Button>(form, button).PerformClick();
		Stopwatch watch = Stopwatch.StartNew();
		// If the window never turns enabled again, the loop gives up after 30 seconds and the
		// state is read anyway.
		while (!form.Controls[0].Enabled && watch.Elapsed < TimeSpan.FromSeconds(30)) { Application.DoEvents(); Thread.Sleep(10); }
		// The state label is a private field, so it is read through reflection by its name.
		return ((Label)typeof(Setup).GetField("state", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Text;
	}

	private static string Browser(string tail)
	{
		// The copy goes under XDG_DATA_HOME at the browser's usual relative path, for example
		// share/Google/Chrome/Application/chrome.exe.
		string exe = Path.Combine(Home, "share", tail);
		Directory.CreateDirectory(Path.GetDirectoryName(exe));
		File.Copy(Path.Combine(Bin, "browser"), exe);
		// The copied file needs the executable bit before it can be started.
		Process.Start("chmod", "+x " + exe).WaitForExit();
		// The fake browser's log sits beside it; tests compare its content with the extensions
		// page address.
		return Path.Combine(Path.GetDirectoryName(exe), "browser.log");
	}

	private static string Manifest(string version, string name = "GALRELOR Adblock")
	{
		// The one space after each colon matters: InstalledVersion's regex expects exactly that
		// form.
		return "{\"manifest_version\": 3, \"name\": \"" + name + "\", \"version\": \"" + version + "\"}";
	}

	private static string InstalledVersion(string dir)
	{
		// A manifest without a matching version field gives an empty string here, not an
		// exception.
		return System.Text.RegularExpressions.Regex.Match(File.ReadAllText(Path.Combine(dir, "manifest.json")), "\"version\": \"([^\"]*)\"").Groups[1].Value;
	}

	[Theory]
	[InlineData("Chrome einrichten", @"Google/Chrome/Application/chrome.exe", "chrome://extensions/")]
	[InlineData("Edge einrichten", @"Microsoft/Edge/Application/msedge.exe", "edge://extensions/")]
	public void BrowserButtonInstallsBundledReleaseAndOpensExtensionsPage(string button, string tail, string address)
	{
		string log = Browser(tail);
		using (Form form = Window()) {
			// On a fresh home the automatic update option starts checked.
			Assert.True(Find<CheckBox>(form).Checked);
			Assert.StartsWith("Version 1.0.0 liegt bereit.", Click(form, button));
		}
		Assert.Equal("1.0.0", InstalledVersion(Packages.Extension));
		Assert.Equal(address, File.ReadAllText(log).Trim());
		// A value such as "<root>/Setup.exe" --update splits on quotes into "", the path and "
		// --update".
		string[] entry = RunEntry().Split('"');
		// The path must sit directly in Packages.Root under the same file name.
		Assert.Equal(new[] { "", Path.Combine(Packages.Root, Path.GetFileName(entry[1])), " --update" }, entry);
		Assert.True(File.Exists(entry[1]));
	}

	[Fact]
	public void MissingBrowserIsReported()
	{
		using (Form form = Window()) {
			Assert.Equal("Dieser Browser wurde auf dem PC nicht gefunden.", Click(form, "Edge einrichten"));
		}
	}

	[Fact]
	public void SavingWithOptionOffRemovesRunEntryAndWindowMirrorsIt()
	{
		Browser(@"Google/Chrome/Application/chrome.exe");
		using (Form form = Window()) {
			Click(form, "Chrome einrichten");
			Assert.NotNull(RunEntry());
			Find<CheckBox>(form).Checked = false;
			Assert.Equal("Automatische Updates ausgeschaltet.", Click(form, "Update-Einstellung speichern"));
		}
		Assert.Null(RunEntry());
		using (Form form = Window()) {
			// A new window must rebuild both the version label and the unchecked option from the
			// saved state alone.
			Assert.Equal("GALRELOR Adblock   1.0.0", Find<Label>(form).Text);
			Assert.False(Find<CheckBox>(form).Checked);
		}
	}

	[Fact]
	public void CopyButtonPutsFolderPathOnClipboard()
	{
		using (Form form = Window()) {
			Click(form, "Ordnerpfad kopieren");
		}
		// The clipboard is read after the form is disposed, so the text has to outlive the window.
		Assert.Equal(Packages.Extension, Clipboard.GetText());
	}

	private static Process Server(string version)
	{
		// The release folder holds a manifest and one rule file, which the stub zips and serves as
		// the package.
		string dir = Path.Combine(Home, "release");
		Directory.CreateDirectory(Path.Combine(dir, "rules"));
		File.WriteAllText(Path.Combine(dir, "manifest.json"), Manifest(version));
		File.WriteAllText(Path.Combine(dir, "rules", "list.txt"), "||ads.example^");
		Process server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "UpdateServer.exe") + "\" " + Origin + " \"" + dir + "\"") {
			UseShellExecute = false, RedirectStandardOutput = true });
		// The stand-in prints its line once it listens.
		server.StandardOutput.ReadLine();
		return server;
	}

	private static int LoginUpdater()
	{
		// The updater runs without a window; its exit code is the only result the tests look at.
		using (Process updater = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "Setup.exe") + "\" --update") { UseShellExecute = false })) {
			updater.WaitForExit();
			return updater.ExitCode;
		}
	}

	[Fact]
	public void LoginUpdaterInstallsNewerReleaseAndFailsWithoutServer()
	{
		using (Process server = Server("1.0.1")) {
			// Killing in finally keeps a failed assertion from leaving the server on the port.
			try { Assert.Equal(0, LoginUpdater()); } finally { server.Kill(); server.WaitForExit(); }
		}
		Assert.Equal("1.0.1", InstalledVersion(Packages.Extension));
		Assert.Equal("||ads.example^", File.ReadAllText(Path.Combine(Packages.Extension, "rules", "list.txt")));
		// With the server gone the updater must fail with 1 and leave the installed 1.0.1
		// untouched.
		Assert.Equal(1, LoginUpdater());
		Assert.Equal("1.0.1", InstalledVersion(Packages.Extension));
	}

	[Fact]
	public void UpdateButtonReportsNewVersion()
	{
		using (Process server = Server("1.2.0"))
		using (Form form = Window()) {
			try { Assert.StartsWith("Version 1.2.0 liegt bereit.", Click(form, "Updates prüfen")); } finally { server.Kill(); server.WaitForExit(); }
		}
		Assert.Equal("1.2.0", InstalledVersion(Packages.Extension));
	}

	[Fact]
	public void VerifyRefusesMalformedOrForeignMetadata()
	{
		string doc = Packages.Read(Packages.Resource("release.json"));
		Release good = Packages.Verify(doc);
		// Replaces a field's value up to the next comma or line end, for example "size": 1234
		// becomes "size": 0, leaving the signature unchanged.
		Func<string, string, string> with = (field, value) => System.Text.RegularExpressions.Regex.Replace(doc, "\"" + field + "\": [^,\n]+", "\"" + field + "\": " + value);
		// Each case must fail as malformed before any signature check: a leading zero, two parts,
		// size 0, an oversized size and an uppercase hash.
		foreach (string bad in new[] { with("version", "\"01.0.0\""), with("version", "\"1.0\""), with("size", "0"), with("size", "8388609"),
			with("sha256", "\"" + good.sha256.ToUpperInvariant() + "\"") }) {
			Assert.Equal("Ungültige Versionsdaten.", Assert.Throws<InvalidDataException>(() => Packages.Verify(bad)).Message);
		}
		// A valid signature over one release does not carry over to another.
		Assert.Equal("Update-Signatur ungültig.", Assert.Throws<InvalidDataException>(() => Packages.Verify(with("version", "\"1.0.1\""))).Message);
	}

	/// <summary>
	/// Arguments alternate entry name and content, so they come in pairs.
	/// </summary>
	private static byte[] Zip(params string[] entries)
	{
		using (MemoryStream buffer = new MemoryStream()) {
			// The archive leaves the buffer open and writes its central directory when disposed,
			// which is why ToArray follows the inner using.
			using (ZipArchive archive = new ZipArchive(buffer, ZipArchiveMode.Create, true)) {
				for (int i = 0; i < entries.Length; i += 2) {
					using (StreamWriter w = new StreamWriter(archive.CreateEntry(entries[i]).Open())) { w.Write(entries[i + 1]); }
				}
			}
			return buffer.ToArray();
		}
	}

	private static Release For(string version, byte[] bytes)
	{
		using (SHA256 sha = SHA256.Create()) {
			// The hash is lowercase hex without dashes, the same form UpdateServer publishes.
			return new Release { version = version, size = bytes.Length,
				sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() };
		}
	}

	[Fact]
	public void ApplyRefusesBadPackagesAndKeepsInstalledVersion()
	{
		// root/Chromium is the active folder that InstalledVersion reads after each attempt.
		string root = Path.Combine(Home, "apply"), active = Path.Combine(root, "Chromium");
		byte[] first = Zip("manifest.json", Manifest("1.0.0")), next = Zip("manifest.json", Manifest("2.0.0"));
		Packages.Apply(For("1.0.0", first), first, root);
		Release tampered = For("2.0.0", next);
		// The hash no longer matches the bytes while version and size still do.
		tampered.sha256 = new string('a', 64);
		Assert.Equal("Paketprüfung fehlgeschlagen.", Assert.Throws<InvalidDataException>(() => Packages.Apply(tampered, next, root)).Message);
		// One entry climbs out of the target folder and one is a bare directory entry; both must
		// be refused.
		foreach (string name in new[] { "../manifest.json", "rules/" }) {
			byte[] unsafeZip = Zip("manifest.json", Manifest("2.0.0"), name, "x");
			Assert.Equal("Ungültiger Paketeintrag.", Assert.Throws<InvalidDataException>(() => Packages.Apply(For("2.0.0", unsafeZip), unsafeZip, root)).Message);
		}
		// The release says 3.0.0 but the zipped manifest says 2.0.0.
		Assert.Equal("Versionsnummer stimmt nicht überein.", Assert.Throws<InvalidDataException>(() => Packages.Apply(For("3.0.0", next), next, root)).Message);
		byte[] foreign = Zip("manifest.json", Manifest("2.0.0", "Other"));
		Assert.Equal("Unerwarteter Erweiterungsordner.", Assert.Throws<InvalidDataException>(() => Packages.Apply(For("2.0.0", foreign), foreign, root)).Message);
		Assert.Equal("1.0.0", InstalledVersion(active));
		// No failed attempt may leave its staging folder behind.
		Assert.False(Directory.Exists(Path.Combine(root, "staging")));
		// An equal release returns before its package is even checked.
		Packages.Apply(new Release { version = "1.0.0" }, new byte[0], root);
		Assert.Equal("1.0.0", InstalledVersion(active));
	}

	[Fact]
	public void ApplyRestoresPreviousFolderAfterInterruptedSwap()
	{
		string root = Path.Combine(Home, "apply");
		// A previous folder with no Chromium beside it stands for a swap that stopped after moving
		// the active folder aside.
		Directory.CreateDirectory(Path.Combine(root, "previous"));
		File.WriteAllText(Path.Combine(root, "previous", "manifest.json"), Manifest("1.5.0"));
		// The restored 1.5.0 counts as installed, so 1.0.0 leaves it in place.
		Packages.Apply(new Release { version = "1.0.0" }, new byte[0], root);
		Assert.Equal("1.5.0", InstalledVersion(Path.Combine(root, "Chromium")));
		Assert.False(Directory.Exists(Path.Combine(root, "previous")));
	}
}
