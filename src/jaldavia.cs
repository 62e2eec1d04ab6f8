/*
 * Starts a locked-down browser from a .dssb file. Main rejects a bad argument or a remote session,
 * then has readFileParams decode the file into mParamsTable. In high security mode it refuses to
 * start while a blacklisted service is present, asks for consent, closes open windows and disables
 * the task and utility managers. It then hides the taskbar and runs IEForm under a keyboard hook.
 * onExit undoes those changes and clears cached entries for the configured server. The public
 * getters all read mParamsTable, so readFileParams must run before any of them.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;

namespace jaldavia {
	/// <summary>
	/// Main Program for JaldaVia
	/// </summary>    
	class jaldavia {
        /// <summary>
        /// Gates every diagnostic message box here and in IECache; while it is false, caught
        /// exceptions pass silently.
        /// </summary>
        public static bool DEBUG_MODE = false;        
        public static IEForm mDSWebBrowser = null;
        /// <summary>
        /// Stays true unless readFileParams finds dssb_security_mode set to "low" in any letter
        /// case.
        /// </summary>
        private static bool mHighSecurityMode = true;
        /// <summary>
        /// Assigned inside Main's using statement, so the hook is disposed once Application.Run
        /// returns.
        /// </summary>
        public static KeyboardHook mKeyHook;

		[DllImport("user32.dll")]
		internal static extern int FindWindow(string className, string windowText);

		[DllImport("user32.dll")]
		internal static extern int ShowWindow(int hwnd, int command);

        private static string VERSION = "dssb_1.0.3";
        /// <summary>
        /// Parameter names looked up in the decoded file; getPostDataStr keeps eight of them out of
        /// the post data, while userId passes through and dssb_response is only ever written by it.
        /// </summary>
        private static string URL_KEY = "dssb_url";
        private static string CHALLENGE_KEY = "dssb_challenge";
        private static string RESPONSE_KEY = "dssb_response";
        private static string USERID_KEY = "userId";
        private static string CLOSE_BUTTON_KEY = "show_close_button";
        private static string SECURITY_MODE = "dssb_security_mode";
        private static string PROCESS_WHITELIST = "process_whitelist";
        private static string PROCESS_BLACKLIST = "process_blacklist";
        private static string SERVICE_BLACKLIST = "service_blacklist";
        private static string UNAUTH_ACCESS_URL = "unauth_access_url";

        /// <summary>
        /// Null until readFileParams runs; the getters dereference it without a check.
        /// </summary>
        private static Hashtable mParamsTable = null;

		[STAThread]
		static void Main(string[] args) {

            try {
                if (args.Length < 1 || !args[0].ToLower().EndsWith(".dssb") || !File.Exists(args[0])) {
                    MessageBox.Show("This program can be used only with a secure test file (*.dssb)", "DS Secure Browser");
                    return;
                }
                if (SystemInformation.TerminalServerSession || !WinUtils.checkIfAtConsole()) {
                    MessageBox.Show("For security reasons, this program is not allowed to run from the Remote Desktop.", "DS Secure Browser");
                    return;
                }
                readFileParams(args[0]);
                // readFileParams always creates a table, but a file shorter than its header leaves
                // it empty, so the missing URL key rejects that file here.
                if (mParamsTable == null || !mParamsTable.ContainsKey(URL_KEY)) {
                    MessageBox.Show("This program can be used only with a valid secure test file (*.dssb)", "DS Secure Browser");
                    return;
                }

                if (mHighSecurityMode) {
                    String blackListService = WinUtils.isBlacklistServicePresent(getServiceMap());
                    if (blackListService != null && !blackListService.Equals("")) {
                        MessageBox.Show("For security reasons, the Service/Program \"" + blackListService + "\" is not allowed to run. Please stop this Service/Program and try again.", "DS Secure Browser");
                        return;
                    }
                    // Consent is asked before killAllOpenWindows, so Cancel leaves every
                    // application running.
                    if (DialogResult.OK != MessageBox.Show("Starting DS Secure Browser would close all the open applications to prevent them from interfering with the security mechanisms. Please make sure that you have saved your work and closed all the other applications. Please click on OK to continue.", "DS Secure Browser", MessageBoxButtons.OKCancel)) {
                        return;
                    }
                    WinUtils.killAllOpenWindows();
                    WinUtils.UpdateTaskManager(false);
                    WinUtils.UpdateUtilManager(false);
                }

                WinUtils.HideTaskBar();
                // The using statement assigns both the local and the static field, so other code
                // can reach the hook while the form runs.
                using (KeyboardHook kHook = mKeyHook = new KeyboardHook()) {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    mDSWebBrowser = new IEForm();
                    String closeButton = (String)mParamsTable[CLOSE_BUTTON_KEY];
                    // Matched case-insensitively, so "Yes" or "YES" also shows the close button.
                    if (closeButton != null && closeButton.ToLower().Equals("yes")) {
                        mDSWebBrowser.setCloseButton(true);
                    }
                    if (mHighSecurityMode) {
                        WinUtils.startSecurityCheckThread();
                    }
                    Application.Run(mDSWebBrowser);                            
                }           
            }
            catch (Exception e) {
                if (DEBUG_MODE)
                    MessageBox.Show(e.ToString());
            }
            // Reached after the form closes or after any exception that Main's catch absorbs, so
            // the restore steps still run.
            onExit(false);            
		}

        /// <summary>
        /// Main passes false because its message loop has already ended; passing true also calls
        /// Application.Exit.
        /// </summary>
        public static void onExit(bool callExit) {
            try {
                // cleanIECache trims the URL to scheme and host, so cache entries from every path
                // on that server are removed.
                IECache.cleanIECache(getURL());                    
                WinUtils.ShowTaskBar();
                if (mHighSecurityMode) {
                    WinUtils.UpdateTaskManager(true);
                    WinUtils.UpdateUtilManager(true);
                    WinUtils.stopSecurityCheckThread();
                }
                if (callExit) {
                    Application.Exit();
                }
            }
            catch (Exception e) {
                if (DEBUG_MODE)
                    MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Builds a form-encoded string that always starts with source and machinename and always
        /// ends with "&amp;", for example "source=dssb_1.0.3&amp;machinename=PC1&amp;".
        /// </summary>
        public static String getPostDataStr() {
            String postData = "source=" + VERSION + "&";
            postData = postData + "machinename=" + System.Environment.MachineName + "&";
            try {
                String challenge = (String) mParamsTable[CHALLENGE_KEY];
                String userId = (String) mParamsTable[USERID_KEY];

                // The response is added only if both values parse as Int32; otherwise it is
                // silently left out.
                if (challenge != null && userId != null) {
                    try {
                        int chal = Int32.Parse(challenge);
                        int uid = Int32.Parse(userId);                    
                        postData = postData + RESPONSE_KEY + "=" + GenerateIdentity(chal, uid) + "&";
                    } catch (Exception) {
                        //ignore
                    }
                }
                // Remaining keys follow Hashtable enumeration order, which is unspecified, and
                // their values are appended exactly as read from the file.
                IDictionaryEnumerator dict = mParamsTable.GetEnumerator();
                while (dict.MoveNext()) {
                    string key = (string)dict.Key;
                    if (key != CHALLENGE_KEY && key != URL_KEY && key != CLOSE_BUTTON_KEY && key != PROCESS_WHITELIST && key != PROCESS_BLACKLIST && key != SERVICE_BLACKLIST && key != SECURITY_MODE && key != UNAUTH_ACCESS_URL)
                        postData = postData + key + "=" + mParamsTable[key] + "&";
                }
            }
            catch (Exception e) {
                if (DEBUG_MODE)
                    MessageBox.Show(e.ToString());
            }
            return postData;
        }

        public static String getURL() {
            if (!mParamsTable.Contains(URL_KEY))
                return "about:blank";
            // Values in the file are percent-encoded, so they are unescaped here; a missing key
            // yields "about:blank".
            return Uri.UnescapeDataString((String) mParamsTable[URL_KEY]);
        }

        public static String getUnauthAccessURL() {
            if (!mParamsTable.Contains(UNAUTH_ACCESS_URL))
                return "";
            return Uri.UnescapeDataString((String)mParamsTable[UNAUTH_ACCESS_URL]);
        }

        /// <summary>
        /// The blacklist starts from the service map's lowercased names, while the whitelist starts
        /// empty. Tokens are unescaped, "+" becomes a space, and each token is split on commas,
        /// lowercased and trimmed, so "A.exe,+b.EXE" gives "a.exe" and "b.exe". A trailing comma
        /// adds an empty token.
        /// </summary>
        public static ArrayList getProcessList(bool getWhiteList) {
            ArrayList tokenList = new ArrayList();
            if(!getWhiteList)
                tokenList = new ArrayList(getServiceMap().Keys);
            String processes = (String) mParamsTable[getWhiteList ? PROCESS_WHITELIST : PROCESS_BLACKLIST];
            if (processes == null || processes.Equals(""))
                return tokenList;
            processes = Uri.UnescapeDataString(processes);
            processes = processes.Replace('+',' ');
            string[] tokens = processes.Split(',');
            if (tokens == null)
                return tokenList;
            for (int i = 0; i < tokens.Length; i++) {
                tokenList.Add(tokens[i].ToLower().Trim());
            }
            return tokenList;            
        }

        /// <summary>
        /// Each comma-separated token is "name;file" or just "name". For example, "Svc;a.exe,Other"
        /// maps "svc" to "a.exe" and "other" to "". Empty names are skipped and anything after a
        /// second semicolon is ignored. Names that repeat after lowercasing make Hashtable.Add
        /// throw, and the caller's catch receives that exception.
        /// </summary>
        public static Hashtable getServiceMap() {
            Hashtable serviceMap = new Hashtable();
            String processes = (String)mParamsTable[SERVICE_BLACKLIST];
            if (processes == null || processes.Equals(""))
                return serviceMap;
            processes = Uri.UnescapeDataString(processes);
            processes = processes.Replace('+', ' ');
            string[] tokens = processes.Split(',');
            if (tokens == null)
                return serviceMap;
            for (int i = 0; i < tokens.Length; i++) {
                string[] serviceFile = tokens[i].Split(';');
                if (serviceFile.Length >= 2 && !serviceFile[0].Equals(""))
                    serviceMap.Add(serviceFile[0].ToLower().Trim(), serviceFile[1].Trim());
                else if (serviceFile.Length == 1 && !serviceFile[0].Equals(""))
                    serviceMap.Add(serviceFile[0].ToLower().Trim(), "");
            }
            return serviceMap;
        }

        private static void readFileParams(string filename) {
            mParamsTable = new Hashtable();
            // The first 128 bytes act only as a key; they are never decoded or parsed.
            int hdrLen = 128;
            try {
                MemoryStream stream = new MemoryStream(256);
                BinaryReader br = new BinaryReader(new FileStream(filename, FileMode.Open));
                byte[] bytes = new byte[256];
                int cnt = br.Read(bytes, 0, 256);
                int total = 0;
                while (cnt > 0) {
                    stream.Write(bytes, 0, cnt);
                    total += cnt;
                    cnt = br.Read(bytes, 0, 256);
                }
                br.Close();
                // A file shorter than the key leaves the table empty and the security mode
                // unchanged.
                if (total < hdrLen) {
                    return;
                }
                byte[] bstring = stream.ToArray();
                // Each payload byte is XORed with the key byte at the same position modulo 128;
                // for example, byte 300 uses byte 44. The loop starts at 128, so the key bytes are
                // never modified while they are in use.
                for (int i = hdrLen; i < total; i++) {
                    bstring[i] ^= bstring[i % hdrLen];
                }
                string fileString = new UTF8Encoding().GetString(bstring, hdrLen, total - hdrLen);
                string[] parts = fileString.Split('&');
                // Only pairs that split into exactly two parts are kept, so a value containing "="
                // is dropped. A repeated name makes Add throw, which the catch absorbs, leaving
                // the table partly filled and the mode at its default.
                for (int i = 0; parts != null && i < parts.Length; i++) {
                    string[] namevalue = parts[i].Split('=');
                    if (namevalue != null && namevalue.Length == 2)
                        mParamsTable.Add(namevalue[0], namevalue[1]);
                }

                string mode = (String)mParamsTable[SECURITY_MODE];
                if (mode != null && mode.ToLower().Equals("low"))
                    mHighSecurityMode = false;
                else
                    mHighSecurityMode = true;
            }
            catch (Exception e) {
                if (DEBUG_MODE)
                    MessageBox.Show(e.ToString());
            }            
        }

        /// <summary>
        /// Both steps use unchecked int arithmetic, and &gt;&gt; keeps the sign. For example, with
        /// 1 and 1, val1 becomes 36969 and val2 becomes 18000. 36969 &lt;&lt; 16 wraps to
        /// -1872166912, adding 18000 gives -1872148912, and the result is 1872148912. If the sum is
        /// Int32.MinValue, Math.Abs throws, and getPostDataStr then omits the response.
        /// </summary>
        public static int GenerateIdentity(int val1, int val2) {
            val1 = 36969 * (val1 & 65535) + (val1 >> 16);
            val2 = 18000 * (val2 & 65535) + (val2 >> 16);
            return Math.Abs((val1 << 16) + val2);
        }
	}
}
