using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace jaldavia {
	/// <summary>
	/// Full screen window that shows the test
	/// </summary>
	class IEForm : Form {
		private WebBrowser mWebBrowser = new WebBrowser();
		private Button mCloseButton = new Button();

		public IEForm() {
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.Manual;
			Bounds = Screen.PrimaryScreen.Bounds;
			WindowState = FormWindowState.Maximized;
			TopMost = true;
			ShowInTaskbar = false;
			mCloseButton.Text = "Close";
			mCloseButton.Location = new Point(ClientSize.Width - mCloseButton.Width - 8, 8);
			mCloseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			mCloseButton.Visible = false;
			mCloseButton.Click += delegate { jaldavia.onExit(true); };
			mWebBrowser.Dock = DockStyle.Fill;
			Controls.Add(mCloseButton);
			Controls.Add(mWebBrowser);
			Load += delegate { navigate(jaldavia.getURL()); };
		}

		public void setCloseButton(bool show) {
			mCloseButton.Visible = show;
		}

		public void navigate(String url) {
			mWebBrowser.Navigate(url, "", Encoding.UTF8.GetBytes(jaldavia.getPostDataStr()), "Content-Type: application/x-www-form-urlencoded\r\n");
		}
	}
}
