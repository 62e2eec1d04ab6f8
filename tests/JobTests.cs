using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace jaldavia.Tests {
	/// <summary>
	/// One test a job of the program, then the rules that they rest on. Runs under its own X display
	/// (xvfb-run) with stubs/ on LD_LIBRARY_PATH; the programs it starts are copies of xterm with names of its own.
	/// </summary>
	public class JobTests : IDisposable {
		private static String ROOT = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
		private String mName = "jv" + new Random().Next(100000, 999999);
		private String mDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jaldavia-" + Guid.NewGuid())).FullName;
		private ArrayList mStarted = new ArrayList();

		public void Dispose() {
			foreach (Process process in mStarted) {
				if (!process.HasExited)
					process.Kill();
			}
			WinUtils.UpdateTaskManager(true);
			WinUtils.UpdateUtilManager(true);
			Directory.Delete(mDir, true);
		}

		[Fact]
		public void openRefusesAFileThatIsNotASecureTestFile() {
			String renamed = Path.ChangeExtension(makeDssb("dssb_url=x"), ".txt");
			File.Move(Path.ChangeExtension(renamed, ".dssb"), renamed);
			Assert.Equal(new object[] { 1 }, buttonsOfTheBoxesShownByMain(renamed));
			Assert.Equal(new object[] { 1 }, buttonsOfTheBoxesShownByMain(makeDssb("userId=7")));
		}

		[Fact]
		public void startRefusesARemoteSession() {
			String remote = Environment.GetEnvironmentVariable("SSH_CONNECTION");
			Environment.SetEnvironmentVariable("SSH_CONNECTION", null);
			Assert.True(WinUtils.checkIfAtConsole());
			Environment.SetEnvironmentVariable("SSH_CONNECTION", "127.0.0.1 50000 127.0.0.1 22");
			Assert.False(WinUtils.checkIfAtConsole());
			Environment.SetEnvironmentVariable("SSH_CONNECTION", remote);
		}

		[Fact]
		public void startRefusesWhileABlacklistedProgramRuns() {
			Process own = startOwn(mName + "svc", mName + "svc");
			load("dssb_url=x", "service_blacklist=" + mName + "svc");
			Assert.Equal(mName + "svc", WinUtils.isBlacklistServicePresent(jaldavia.getServiceMap()));
			load("dssb_url=x", "service_blacklist=" + mName + "x%3B" + mName + "SVC.exe");
			Assert.Equal(mName + "x", WinUtils.isBlacklistServicePresent(jaldavia.getServiceMap()));
			own.Kill();
			own.WaitForExit();
			Assert.Equal("", WinUtils.isBlacklistServicePresent(jaldavia.getServiceMap()));
		}

		[Fact]
		public void lockClosesTheOtherProgramsAndHidesTheTaskBar() {
			Process taskBar = startOwn(mName + "bar", "Shell_TrayWnd");
			Process allowed = startOwn(mName + "ok", mName + "ok");
			Process other = startOwn(mName + "no", mName + "no");
			load("dssb_url=x", "process_whitelist=" + mName + "ok");
			WinUtils.killAllOpenWindows();
			WinUtils.UpdateTaskManager(false);
			WinUtils.UpdateUtilManager(false);
			WinUtils.HideTaskBar();
			Assert.True(other.WaitForExit(5000));
			Assert.False(allowed.HasExited || taskBar.HasExited);
			Assert.False(WinUtils.IsWindowVisible(jaldavia.FindWindow("Shell_TrayWnd", null)));
			Assert.Equal(1, taskManagerDisabled());
			Assert.Equal("systray.exe", utilManagerDebugger());
		}

		[Fact]
		public void showPostsTheIdentityAndTheOtherKeys() {
			load("dssb_url=http%3A%2F%2F127.0.0.1%3A8080%2Ftest", "userId=7", "dssb_challenge=12345", "course=math", "process_blacklist=jvx", "show_close_button=yes");
			Assert.Equal("http://127.0.0.1:8080/test", jaldavia.getURL());
			String[] post = jaldavia.getPostDataStr().Split('&');
			Assert.Contains("source=dssb_1.0.3", post);
			Assert.Contains("machinename=" + Environment.MachineName, post);
			Assert.Contains("dssb_response=681382864", post);
			Assert.Contains("userId=7", post);
			Assert.Contains("course=math", post);
			Assert.DoesNotContain(post, part => part.StartsWith("dssb_url=") || part.StartsWith("dssb_challenge=") || part.StartsWith("process_blacklist=") || part.StartsWith("show_close_button="));
		}

		[Fact]
		public void keyboardHookSwallowsTheSystemKeys() {
			using (KeyboardHook hook = new KeyboardHook()) {
				Assert.Equal((IntPtr)1, press(hook, Keys.Tab, 0x20));
				Assert.Equal((IntPtr)1, press(hook, Keys.LWin, 0));
				Assert.Equal(IntPtr.Zero, press(hook, Keys.Tab, 0));
				Assert.Equal(IntPtr.Zero, press(hook, Keys.A, 0));
			}
		}

		[Fact]
		public void watchKillsBlacklistedPrograms() {
			// Started before the watch: Mono may name a child of its own by its path while it starts one
			Process bad = startOwn(mName + "bad", mName + "bad");
			Process other = startOwn(mName + "good", mName + "good");
			load("dssb_url=x", "process_blacklist=" + mName + "bad");
			WinUtils.startSecurityCheckThread();
			try {
				Assert.True(bad.WaitForExit(5000));
				Assert.False(other.HasExited);
			}
			finally {
				WinUtils.stopSecurityCheckThread();
				Thread.Sleep(1500); // the watch's last round ends
			}
		}

		[Fact]
		public void exitRestoresTheMachineAndClearsTheTestSiteFromTheCache() {
			String cache = Path.Combine(mDir, "cache");
			File.WriteAllLines(cache, new String[] { "http://a.test/", "http://127.0.0.1:8080/test/page?question=1", "http://127.0.0.1:8080/logo.png", "http://a.test/b" });
			Environment.SetEnvironmentVariable("WININET_CACHE", cache);
			startOwn(mName + "bar", "Shell_TrayWnd");
			load("dssb_url=http%3A%2F%2F127.0.0.1%3A8080%2Ftest");
			WinUtils.UpdateTaskManager(false);
			WinUtils.UpdateUtilManager(false);
			WinUtils.HideTaskBar();
			jaldavia.onExit(false);
			Assert.Equal(new String[] { "http://a.test/", "http://a.test/b" }, File.ReadAllLines(cache));
			Assert.True(WinUtils.IsWindowVisible(jaldavia.FindWindow("Shell_TrayWnd", null)));
			Assert.Equal(0, taskManagerDisabled());
			Assert.Null(utilManagerDebugger());
		}

		[Fact]
		public void lowSecurityModeLeavesTheRegistryAlone() {
			WinUtils.UpdateTaskManager(false);
			load("dssb_url=x", "dssb_security_mode=LOW");
			jaldavia.onExit(false);
			Assert.Equal(1, taskManagerDisabled());
		}

		[Fact]
		public void listsAreUnescapedAndLoweredAndTheServicesAreBlacklistedToo() {
			load("dssb_url=x", "process_whitelist=JvA%2C+jvB", "process_blacklist=jvC", "service_blacklist=JvS%3Bjvs.exe%2CjvD");
			Assert.Equal(new object[] { "jva", "jvb" }, jaldavia.getProcessList(true).ToArray());
			ArrayList blackList = jaldavia.getProcessList(false);
			blackList.Sort();
			Assert.Equal(new object[] { "jvc", "jvd", "jvs" }, blackList.ToArray());
			Assert.Equal("jvs.exe", jaldavia.getServiceMap()["jvs"]);
		}

		[Fact]
		public void aChallengeThatIsNotANumberGetsNoResponse() {
			load("dssb_url=x", "userId=7", "dssb_challenge=abc");
			Assert.DoesNotContain("dssb_response=", jaldavia.getPostDataStr());
		}

		/// <summary>
		/// Runs the program's Main on a file and closes each message box that it shows: a refusal has one button, OK
		/// </summary>
		private object[] buttonsOfTheBoxesShownByMain(String file) {
			ArrayList boxes = new ArrayList();
			ArrayList buttons = new ArrayList();
			Thread main = new Thread(() => typeof(jaldavia).Assembly.EntryPoint.Invoke(null, new object[] { new String[] { file } }));
			main.Start();
			while (!main.Join(200)) {
				foreach (Form box in Application.OpenForms) {
					if (!boxes.Contains(box) && box.IsHandleCreated) {
						boxes.Add(box);
						buttons.Add(box.Controls.Count);
						box.BeginInvoke(new MethodInvoker(box.Close));
					}
				}
			}
			return buttons.ToArray();
		}

		/// <summary>
		/// Writes a secure test file with the stand-in for the test server's export
		/// </summary>
		private String makeDssb(params String[] pairs) {
			String file = Path.Combine(mDir, Guid.NewGuid() + ".dssb");
			Process.Start(new ProcessStartInfo(ROOT + "/stubs/make-dssb", file + " " + String.Join(" ", pairs)) { UseShellExecute = false }).WaitForExit();
			return file;
		}

		private void load(params String[] pairs) {
			typeof(jaldavia).GetMethod("readFileParams", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { makeDssb(pairs) });
		}

		/// <summary>
		/// Starts a copy of xterm named name with the window class xtermClass and waits for its window
		/// </summary>
		private Process startOwn(String name, String xtermClass) {
			String program = Path.Combine(mDir, name);
			File.Copy("/usr/bin/xterm", program);
			Process process = Process.Start(new ProcessStartInfo(program, "-class " + xtermClass + " -hold -e /nonexistent") { UseShellExecute = false });
			mStarted.Add(process);
			for (int i = 0; i < 100 && !process.HasExited && jaldavia.FindWindow(xtermClass, null) == 0; i++)
				Thread.Sleep(100);
			return process;
		}

		private static IntPtr press(KeyboardHook hook, Keys key, int flags) {
			KeyboardHook.KBDLLHOOKSTRUCT info = new KeyboardHook.KBDLLHOOKSTRUCT();
			info.vkCode = (int)key;
			info.flags = flags;
			return hook.hookCallback(0, (IntPtr)0x100, ref info);
		}

		private static object taskManagerDisabled() {
			return Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\System").GetValue("DisableTaskMgr");
		}

		private static object utilManagerDebugger() {
			return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\utilman.exe").GetValue("Debugger");
		}
	}
}
