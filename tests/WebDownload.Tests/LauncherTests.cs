/*
 * Runs the built launcher under mono against a python HTTP server started for each test, then
 * checks the files left in the game folder and which programs were started. The constructor finds
 * a free port, starts the server on `served` and waits until it accepts connections. Dispose kills
 * the server and deletes both folders. Serve fills the served folder, and Launch reaches it by
 * pointing http_proxy at the server. The last test drives DownloadThread directly through the same
 * proxy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using VELVOTEC.Utils.WebDownload;
using Xunit;

// Each test serves its own folder through stubs/update_server.py and runs the launcher in its own game folder.
public class LauncherTests : IDisposable
{
	static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
	/// <summary>
	/// Climbs five directories up from the test binary folder to reach the folder holding stubs.
	/// </summary>
	static readonly string Root = Path.GetFullPath(Path.Combine(Bin, "../../../../.."));
	/// <summary>
	/// The StandIn program's bytes, served as WARSCALE.EXE or PATCHER.EXE so that whichever one the
	/// launcher starts logs itself to started.txt.
	/// </summary>
	static readonly byte [] StandIn = File.ReadAllBytes(Path.Combine(Root, "stubs/updates/WARSCALE.EXE"));
	readonly string served = NewFolder(), game = NewFolder();
	readonly int port;
	readonly Process server;

	public LauncherTests()
	{
		// Port 0 lets the OS pick a free port, and the listener is stopped so the python server
		// can bind it.
		TcpListener free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		port = ((IPEndPoint)free.LocalEndpoint).Port;
		free.Stop();
		server = Process.Start(new ProcessStartInfo("python3", Path.Combine(Root, "stubs/update_server.py") + " " + port + " " + served) { UseShellExecute = false });
		for (int i = 0; ; i++)
		{
			// The filter lets exceptions through from the 101st failed attempt, so the test fails
			// after about ten seconds without a server.
			try { new TcpClient("127.0.0.1", port).Close(); break; }
			catch (SocketException) when (i < 100) { Thread.Sleep(100); }
		}
	}

	public void Dispose()
	{
		server.Kill();
		Directory.Delete(served, true);
		Directory.Delete(game, true);
	}

	static string NewFolder()
	{
		return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
	}

	static byte [] Data(int i)
	{
		return Encoding.ASCII.GetBytes("data file " + i);
	}

	// WSV.DAT: 1 when the launcher is current, the date's digits, the last data file; then the game and the data files.
	void Serve(byte launcher, string date, int last)
	{
		// For example, Serve(1, "20261201", 10) writes the bytes 1,2,0,2,6,1,2,0,1,10. The date
		// digits are stored as their numeric values, not ASCII.
		byte [] version = new byte[10];
		version[0] = launcher;
		for (int i = 0; i < 8; i++)
			version[i + 1] = (byte)(date[i] - '0');
		version[9] = (byte)last;
		File.WriteAllBytes(Path.Combine(served, "WSV.DAT"), version);
		// The bound is inclusive, so last 2 writes DAT0000.DAT, DAT0001.DAT and DAT0002.DAT.
		for (int i = 0; i <= last; i++)
			File.WriteAllBytes(Path.Combine(served, String.Format("DAT{0:0000}.DAT", i)), Data(i));
	}

	string GameFile(string name)
	{
		return Path.Combine(game, name);
	}

	// Runs the launcher as a user does and returns what the stand-ins it started wrote.
	string [] Launch(string args)
	{
		// args is appended with no separator, so callers pass a leading space, as in " R".
		ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(Bin, "WebDownload.exe") + args) { WorkingDirectory = game, UseShellExecute = false };
		// Makes mono match file names without regard to case.
		start.EnvironmentVariables["MONO_IOMAP"] = "all";
		start.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + port;
		Assert.True(Process.Start(start).WaitForExit(60000));
		// A started program may still be writing after the launcher exits, so this waits up to
		// about ten seconds for a non-empty started.txt. ReadAllLines throws if the file never
		// appears.
		for (int i = 0; i < 100 && !(File.Exists(GameFile("started.txt")) && new FileInfo(GameFile("started.txt")).Length > 0); i++)
			Thread.Sleep(100);
		return File.ReadAllLines(GameFile("started.txt"));
	}

	void AssertUpdatedAndStarted(string args)
	{
		Serve(1, "20261201", 10);
		File.WriteAllBytes(Path.Combine(served, "WARSCALE.EXE"), StandIn);
		Assert.Equal(new [] { "WARSCALE.exe ELMETOSAC" }, Launch(args));
		Assert.Equal(StandIn, File.ReadAllBytes(GameFile("WARSCALE.exe")));
		for (int i = 0; i <= 10; i++)
			Assert.Equal(Data(i), File.ReadAllBytes(GameFile(String.Format("DAT{0:0000}.DAT", i))));
	}

	[Fact]
	public void EmptyFolderGetsGameAndEveryDataFileAndStartsGame()
	{
		AssertUpdatedAndStarted("");
	}

	[Fact]
	public void CurrentGameFetchesOnlyMissingDataFiles()
	{
		// The "kept" content of DAT0001.DAT shows that a data file already present is not
		// downloaded again.
		File.WriteAllBytes(GameFile("WARSCALE.exe"), StandIn);
		File.WriteAllText(GameFile("DAT0001.DAT"), "kept");
		Serve(1, "20000101", 2);
		Assert.Equal(new [] { "WARSCALE.exe ELMETOSAC" }, Launch(""));
		Assert.Equal(StandIn, File.ReadAllBytes(GameFile("WARSCALE.exe")));
		Assert.Equal("kept", File.ReadAllText(GameFile("DAT0001.DAT")));
		Assert.Equal(Data(0), File.ReadAllBytes(GameFile("DAT0000.DAT")));
		Assert.Equal(Data(2), File.ReadAllBytes(GameFile("DAT0002.DAT")));
	}

	[Fact]
	public void OldLauncherGetsNewLauncherAndPatcherAndRunsPatcher()
	{
		Serve(0, "20261201", 2);
		File.WriteAllText(Path.Combine(served, "Launcher.exe"), "new launcher");
		File.WriteAllBytes(Path.Combine(served, "PATCHER.EXE"), StandIn);
		// The old content is longer than the new one, so a write that did not truncate the file
		// would leave text behind and fail the check below.
		File.WriteAllText(GameFile("LAUNCHER2.EXE"), "an older and longer launcher");
		Assert.Equal(new [] { "PATCHER.EXE" }, Launch(""));
		Assert.Equal("new launcher", File.ReadAllText(GameFile("LAUNCHER2.EXE")));
		Assert.Equal(StandIn, File.ReadAllBytes(GameFile("PATCHER.EXE")));
		// The only files are LAUNCHER2.EXE, PATCHER.EXE and started.txt, so no game or data file
		// was fetched.
		Assert.Equal(3, Directory.GetFiles(game).Length);
	}

	[Fact]
	public void StartedWithRRemovesPatcherThenUpdates()
	{
		File.WriteAllText(GameFile("PATCHER.EXE"), "old patcher");
		AssertUpdatedAndStarted(" R");
		Assert.False(File.Exists(GameFile("PATCHER.EXE")));
	}

	[Fact]
	public void DownloadThreadReportsProgressAndGivesServedBytes()
	{
		// The seeded Random gives the same 100000 bytes on every run, enough for many 4096-byte
		// reads.
		byte [] served = new byte[100000];
		new Random(1).NextBytes(served);
		File.WriteAllBytes(Path.Combine(this.served, "BIG.DAT"), served);
		// This process-wide default proxy sends the request for the made-up host to the local
		// server.
		WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
		List<int []> reports = new List<int []>();
		byte [] got = null;
		DownloadThread download = new DownloadThread();
		download.DownloadUrl = "http://updates.example/warscale/BIG.DAT";
		download.ProgressCallback += (bytesSoFar, totalBytes) => reports.Add(new [] { bytesSoFar, totalBytes });
		download.CompleteCallback += data => got = data;
		download.Download();
		Assert.Equal(served, got);
		// The progress reports must rise strictly, and each must carry the served length as the
		// total, so the server has to send Content-Length.
		Assert.Equal(new [] { served.Length, served.Length }, reports[reports.Count - 1]);
		for (int i = 1; i < reports.Count; i++)
			Assert.True(reports[i][0] > reports[i - 1][0] && reports[i][1] == served.Length);
	}
}
