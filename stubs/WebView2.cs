/*
 * Stand-in for the Edge WebView2 runtime, the browser that renders the page, which exists on
 * Windows only. Only non-Windows builds compile this file (see src/Programm.csproj); it holds just
 * the members that src/Programm.cs uses. Navigate fetches the address over HTTP and shows what it
 * receives as plain text. It runs no page script and opens no windows, so ContainsFullScreenElement
 * stays false and the events it cannot cause are declared and never raised.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
#pragma warning disable 0067 // Ereignisse, die der Ersatz nie ausloest.

    public class CoreWebView2Environment
    {
        public event EventHandler<object> ProcessInfosChanged;

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // Wie die echte Laufzeit wird der Datenordner angelegt; geht das nicht, schlaegt es fehl.
            return Task.Run(() =>
            {
                Directory.CreateDirectory(userDataFolder);
                return new CoreWebView2Environment();
            });
        }

        /// <summary>Die Seite zeichnet hier der eigene Prozess.</summary>
        public IReadOnlyList<CoreWebView2ProcessInfo> GetProcessInfos()
        {
            using (var prozess = Process.GetCurrentProcess())
            {
                return new[] { new CoreWebView2ProcessInfo(prozess.Id) };
            }
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
        // Die Schalter gelten einem Chromium, das hier nicht laeuft.
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null)
        {
        }
    }

    public class CoreWebView2ProcessInfo
    {
        internal CoreWebView2ProcessInfo(int processId)
        {
            ProcessId = processId;
        }

        public int ProcessId { get; }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
        {
            IsSuccess = isSuccess;
        }

        public bool IsSuccess { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        private readonly Action<string> zeigen;

        internal CoreWebView2(Action<string> zeigen)
        {
            this.zeigen = zeigen;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public bool ContainsFullScreenElement { get; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> ContainsFullScreenElementChanged;

        /// <summary>
        /// Laedt ohne den UI-Thread zu blockieren; die Fortsetzung nach dem Laden und damit
        /// NavigationCompleted laufen wieder auf dem UI-Thread.
        /// </summary>
        public async void Navigate(string uri)
        {
            var start = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, start);
            bool erfolg = false;
            if (!start.Cancel)
            {
                try
                {
                    using (var client = new WebClient())
                    {
                        zeigen(await client.DownloadStringTaskAsync(uri));
                    }
                    erfolg = true;
                }
                catch (WebException) { }
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(erfolg));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    /// <summary>Zeigt die geladene Seite als reinen Text.</summary>
    public class WebView2 : Control
    {
        private readonly TextBox seite = new TextBox();

        public WebView2()
        {
            seite.Multiline = true;
            seite.ReadOnly = true;
            seite.ScrollBars = ScrollBars.Vertical;
            seite.Dock = DockStyle.Fill;
            seite.BackColor = SystemColors.Window;
            seite.Visible = false;
            Controls.Add(seite);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>Steht, solange keine Seite gezeigt wird.</summary>
        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            CoreWebView2 = new CoreWebView2(text =>
            {
                seite.Text = text;
                seite.Visible = true;
            });
            return Task.CompletedTask;
        }
    }
}
