/*
 * Tests the updater end to end against a version list served over HTTP on the loopback address.
 * xUnit builds a fresh instance for each test. Each test therefore gets its own listener on a free
 * port, a background thread answering it, a registry entry making stubs/browser the htmlfile open
 * command, and an empty log path passed through BROWSER_LOG. Dialog tests run the update call
 * inside Answer, and browser tests then read the log through BrowserAddresses. Dispose closes the
 * listener, which ends Serve, and removes the registry tree and the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace sharpupdater.Tests
{
	/// <summary>
	/// The three jobs through the library's public calls: the list served on 127.0.0.1, stubs/browser
	/// registered as the default browser in Mono's registry, and the dialogs answered by a click.
	/// </summary>
	public class SharpUpdaterTests : IDisposable
	{
		/// <summary>
		/// Editor's update address holds literal quotes so the browser tests can check how it is
		/// encoded. Viewer has no update. Setup, Package and Zip cover type parsing, where zip is
		/// not a known type.
		/// </summary>
		private const string List = @"<products>
	<product name=""Editor"" version=""2.1.0"">
		<update type=""url"">http://127.0.0.1:8000/download?app=""editor""</update>
		<info type=""notes"">http://127.0.0.1:8000/notes.txt</info>
	</product>
	<product name=""Viewer"" version=""1.4"">
		<info type=""file"">http://127.0.0.1:8000/viewer.txt</info>
	</product>
	<product name=""Setup"" version=""1""><update type=""setup"">s</update><info type=""web"">w</info></product>
	<product name=""Package"" version=""1""><update type=""package"">p</update></product>
	<product name=""Zip"" version=""1""><update type=""zip"">z</update></product>
</products>";

		private readonly HttpListener server = new HttpListener();
		private readonly string baseUrl;
		private readonly string browserLog = Path.GetTempFileName();
		/// <summary>
		/// Resolved from the test output directory four directories up.
		/// </summary>
		private readonly string browser = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/browser"));

		public SharpUpdaterTests()
		{
			// The prefix ends with a slash, as HttpListener prefixes require.
			baseUrl = "http://127.0.0.1:" + FreePort() + "/";
			server.Prefixes.Add(baseUrl);
			server.Start();
			// A background thread, so the blocking GetContext loop does not keep the test process
			// alive.
			new Thread(Serve) { IsBackground = true }.Start();

			using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"htmlfile\shell\open\command"))
				key.SetValue(null, "\"" + browser + "\" -1");
			// GetTempFileName creates the file. Deleting it lets BrowserAddresses treat the file's
			// existence as the sign that the stub ran.
			File.Delete(browserLog);
			// Set in this process's environment so a started stub inherits it.
			Environment.SetEnvironmentVariable("BROWSER_LOG", browserLog);
		}

		public void Dispose()
		{
			server.Close();
			// False means no exception if a test already left the key missing.
			Registry.ClassesRoot.DeleteSubKeyTree("htmlfile", false);
			File.Delete(browserLog);
		}

		[Fact]
		public void ReadsTheVersionList()
		{
			SharpUpdater updater = new SharpUpdater(baseUrl + "versions.xml");

			Product editor = updater.GetProductInfo("Editor");
			Assert.Equal("2.1.0", editor.Version);
			Assert.Equal(Update.UpdateType.Url, editor.Update.Type);
			// The list's address is kept exactly as written, quotes included.
			Assert.Equal("http://127.0.0.1:8000/download?app=\"editor\"", editor.Update.Url);
			Assert.Equal(Info.InfoType.Notes, editor.Info.Type);
			Assert.Equal("http://127.0.0.1:8000/notes.txt", editor.Info.Url);

			Product viewer = updater.GetProductInfo("Viewer");
			Assert.Null(viewer.Update);
			Assert.Equal(Info.InfoType.File, viewer.Info.Type);
			Assert.Null(updater.GetProductInfo("Missing"));
		}

		[Fact]
		public void ChecksForTheLatestVersion()
		{
			SharpUpdater updater = new SharpUpdater(baseUrl + "versions.xml");

			Assert.True(updater.IsLatestVersion("Editor", "2.1.0"));
			Assert.False(updater.IsLatestVersion("Editor", "2.0"));
			Assert.False(updater.IsLatestVersion("Missing", "2.1.0"));
		}

		[Fact]
		public void OffersTheUpdateAndOpensTheBrowserOnYes()
		{
			// One dialog with Yes and No buttons is expected, answered Yes.
			List<string> dialogs = Answer("Yes", () => new SharpUpdater(baseUrl + "versions.xml").UpdateProduct("Editor", "2.0"));

			Assert.Equal(new[] { "Yes No" }, dialogs);
			// The quotes reach the browser as %22. The test waits up to ten seconds for the stub
			// to log.
			Assert.Equal("http://127.0.0.1:8000/download?app=%22editor%22", BrowserAddresses(10000).Single());

			// An unquoted command in the registry is read up to its first space.
			Registry.SetValue(@"HKEY_CLASSES_ROOT\htmlfile\shell\open\command", "", browser + " -1");
			// Clears the first run's log so Single sees only this run's address.
			File.Delete(browserLog);
			Answer("Yes", () => new SharpUpdater(baseUrl + "versions.xml").UpdateProduct("Editor", "2.0"));
			Assert.Equal("http://127.0.0.1:8000/download?app=%22editor%22", BrowserAddresses(10000).Single());
		}

		[Fact]
		public void SetupAndPackageAreReadAndUnknownTypesBecomeUrl()
		{
			SharpUpdater updater = new SharpUpdater(baseUrl + "versions.xml");

			Assert.Equal(Update.UpdateType.Setup, updater.GetProductInfo("Setup").Update.Type);
			Assert.Equal(Info.InfoType.Url, updater.GetProductInfo("Setup").Info.Type);
			Assert.Equal(Update.UpdateType.Package, updater.GetProductInfo("Package").Update.Type);
			Assert.Equal(Update.UpdateType.Url, updater.GetProductInfo("Zip").Update.Type);
		}

		[Fact]
		public void AnotherRootAServerDownOrNotFoundGiveNull()
		{
			Assert.Null(new SharpUpdater(baseUrl + "other-root.xml").GetProductInfo("Editor"));
			Assert.Null(new SharpUpdater(baseUrl + "missing.xml").GetProductInfo("Editor"));
			// A fresh free port has no listener, so the request fails to connect.
			Assert.Null(new SharpUpdater("http://127.0.0.1:" + FreePort() + "/versions.xml").GetProductInfo("Editor"));
		}

		[Fact]
		public void NoOnTheQuestionStartsNoBrowser()
		{
			List<string> dialogs = Answer("No", () => new SharpUpdater(baseUrl + "versions.xml").UpdateProduct("Editor", "2.0"));

			Assert.Equal(new[] { "Yes No" }, dialogs);
			// Nothing is expected here, so the wait is only one second.
			Assert.Empty(BrowserAddresses(1000));
		}

		[Fact]
		public void OutdatedProductWithoutUpdateGetsTheMessage()
		{
			// Viewer 1.3 is older than the listed 1.4, but Viewer has no update, so a single
			// OK-only dialog appears.
			List<string> dialogs = Answer("OK", () => new SharpUpdater(baseUrl + "versions.xml").UpdateProduct("Viewer", "1.3"));

			Assert.Equal(new[] { "OK" }, dialogs);
		}

		[Fact]
		public void CurrentOrUnknownProductGetsNoDialog()
		{
			SharpUpdater updater = new SharpUpdater(baseUrl + "versions.xml");

			Assert.Empty(Answer("OK", () => updater.UpdateProduct("Editor", "2.1.0")));
			Assert.Empty(Answer("OK", () => updater.UpdateProduct("Missing", "1.0")));
		}

		/// <summary>
		/// Runs the call while a timer clicks the named button of each dialog that opens.
		/// </summary>
		/// <returns>The buttons of each dialog seen, as one string a dialog</returns>
		private static List<string> Answer(string button, Action call)
		{
			List<string> dialogs = new List<string>();
			// A Windows Forms timer ticks through the message loop. It therefore fires while call
			// blocks inside a modal dialog's own loop on this thread.
			using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
			{
				timer.Tick += (sender, e) =>
				{
					// The list is copied first because a click closes its form and changes
					// OpenForms mid-loop.
					foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
					{
						List<Button> buttons = form.Controls.OfType<Button>().ToList();
						// Records a dialog's buttons in control order, for example "Yes No".
						dialogs.Add(string.Join(" ", buttons.Select(b => b.Text)));
						(buttons.FirstOrDefault(b => b.Text == button) ?? buttons.First()).PerformClick();
					}
				};
				timer.Start();
				call();
			}
			return dialogs;
		}

		/// <summary>
		/// The addresses that stubs/browser was started with, waiting up to the given time for one.
		/// </summary>
		private List<string> BrowserAddresses(int milliseconds)
		{
			// Polls every 100 ms until the log appears or the time runs out. For example, 10000
			// allows up to 100 polls.
			for (int waited = 0; waited < milliseconds && !File.Exists(browserLog); waited += 100)
				Thread.Sleep(100);
			// Extra time for the stub to finish writing after the file appears.
			Thread.Sleep(200);
			return File.Exists(browserLog) ? File.ReadAllLines(browserLog).ToList() : new List<string>();
		}

		private static int FreePort()
		{
			// Port 0 lets the system pick an unused port. It is stopped so HttpListener can bind
			// it next.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Answers /versions.xml with the list, /other-root.xml with a list under another root, and
		/// anything else with 404.
		/// </summary>
		private void Serve()
		{
			try
			{
				while (true)
				{
					HttpListenerContext context = server.GetContext();
					string path = context.Request.Url.AbsolutePath;
					// The replacement renames both the opening and closing tags, giving the same
					// products under a versions root.
					string body = path == "/versions.xml" ? List : path == "/other-root.xml" ? List.Replace("products>", "versions>") : null;

					if (body == null)
						context.Response.StatusCode = 404;
					else
					{
						byte[] bytes = Encoding.UTF8.GetBytes(body);
						context.Response.OutputStream.Write(bytes, 0, bytes.Length);
					}
					// Closing sends the response, including a 404 with an empty body.
					context.Response.Close();
				}
			}
			catch (Exception)
			{
				// The listener was closed at the end of the test.
			}
		}
	}
}
