// Stand-in for the Microsoft.Web.WebView2 package on machines where its runtime cannot start (Mono, Linux).
// It holds only the members that JaldetecBrowserForm uses: given an address, it loads that document over
// HTTP and shows its text, read-only, filling the control. It renders no HTML and runs no script.
using System;
using System.Net.Http;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess => InitializationException == null;

        public Exception? InitializationException => null;
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Panel
    {
        private readonly TextBox document = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };
        private Uri? source;

        public WebView2()
        {
            Controls.Add(document);
        }

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs>? CoreWebView2InitializationCompleted;

        public Uri? Source
        {
            get => source;
            set
            {
                source = value;
                if (value != null)
                {
                    Navigate(value);
                }
            }
        }

        private async void Navigate(Uri address)
        {
            CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs());
            using var http = new HttpClient();
            try
            {
                document.Text = await http.GetStringAsync(address);
            }
            catch (Exception ex)
            {
                document.Text = ex.Message;
            }
        }
    }
}
