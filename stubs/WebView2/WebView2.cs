// A plain stand-in for the Edge WebView2 runtime, a renderer that these machines lack. It holds only the
// members that Saver calls: it maps and checks the page's file and reports the navigation, but draws and
// runs no page.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// There is no loader to take from the folder.
        /// </summary>
        public static void SetLoaderDllFolderPath(string path) { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public class CoreWebView2
    {
        readonly List<string> scripts = new List<string>();
        readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script)
        {
            scripts.Add(script);
            return Task.FromResult(scripts.Count.ToString());
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            hosts[hostName] = folderPath;
        }

        /// <summary>
        /// "https://host/index.html?seed=1" succeeds when index.html is in the folder mapped to host. As with a
        /// real navigation, the event comes on the UI thread after Navigate has returned.
        /// </summary>
        public void Navigate(string uri)
        {
            Uri address = new Uri(uri);
            string folder;
            bool found = hosts.TryGetValue(address.Host, out folder) &&
                File.Exists(Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath.TrimStart('/'))));
            SynchronizationContext.Current.Post(delegate
            {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = found });
            }, null);
        }

        /// <summary>
        /// No renderer runs the script, so the answer is "null", the JSON of a result that cannot be returned.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            return Task.FromResult("null");
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2();
            return Task.CompletedTask;
        }
    }
}
