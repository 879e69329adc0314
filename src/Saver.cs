/*
 * Runs the screen saver. Run extracts the app through Program.Extract and points the WebView2
 * loader at its native folder. It then opens a borderless topmost window on each screen, or one
 * sizable window in test mode, and hands each window to Start, which builds its browser
 * asynchronously. A 100 ms timer calls Tick: in test mode it logs page stats through Report and
 * exits, and otherwise it exits on user input. The static fields below carry this state between
 * ticks and async continuations.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace AmbientHumboldt
{
    static class Saver
    {
        static readonly Color Water = Color.FromArgb(10, 49, 72);
        /// <summary>
        /// Start adds a view here only after navigation has begun, so Report never sees a view
        /// whose setup threw.
        /// </summary>
        static readonly List<WebView2> views = new List<WebView2>();

        static DateTime started;
        static uint lastInput;
        /// <summary>
        /// armed marks that the input baseline has been taken; asked limits Report to one call per
        /// test run.
        /// </summary>
        static bool armed, asked;

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        struct LastInput
        {
            public uint size;
            public uint time;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool GetLastInputInfo(ref LastInput info);

        static uint InputTime()
        {
            LastInput info = new LastInput();
            // GetLastInputInfo expects size to hold the struct's byte size, here 8 for two uints,
            // before the call.
            info.size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(LastInput));
            GetLastInputInfo(ref info);
            return info.time;
        }

        /// <summary>
        /// Starts a screensaver or windowed preview.
        /// </summary>
        public static void Run(bool test)
        {
            string dir = Program.Extract();
            // This has to be set before Start creates any WebView2 environment.
            CoreWebView2Environment.SetLoaderDllFolderPath(Path.Combine(dir, "native"));

            int index = 0;
            foreach (Screen screen in Screen.AllScreens)
            {
                var form = new Form();
                form.Text = "Ambient Humboldt";
                form.BackColor = Water;
                form.StartPosition = FormStartPosition.Manual;
                form.FormBorderStyle = test ? FormBorderStyle.Sizable : FormBorderStyle.None;
                form.ShowInTaskbar = test;
                form.TopMost = !test;
                // A test window on a screen at (0,0) opens as 960 by 540 at (80,80).
                form.Bounds = test ? new Rectangle(screen.Bounds.X + 80, screen.Bounds.Y + 80, 960, 540) : screen.Bounds;
                // Closing any single window ends the whole message loop, and with it every window.
                form.FormClosed += (s, e) => Application.Exit();
                form.Show();

                // Each screen gets its own index, which shows up in the log lines and offsets the
                // page seed.
                Start(form, dir, index++);
                if (test)
                    break;
            }

            started = DateTime.Now;
            var timer = new Timer();
            timer.Interval = 100;
            timer.Tick += (s, e) => Tick(test);
            timer.Start();
            Application.Run();
        }

        static void Tick(bool test)
        {
            // Test timeline: stats are logged on the first tick after 7 seconds, and the app exits
            // after 9.
            double age = (DateTime.Now - started).TotalSeconds;
            if (test)
            {
                if (age > 7 && !asked)
                {
                    asked = true;
                    Report();
                }
                if (age > 9)
                    Application.Exit();
                return;
            }

            // Ignore startup mouse movement before Windows has reported the
            // true idle baseline. Deliberate input still exits the saver.
            if (age < 1)
                return;

            if (!armed)
            {
                armed = true;
                // The first reading after the wait becomes the baseline that later ticks compare
                // against.
                lastInput = InputTime();
            }
            else if (InputTime() != lastInput)
            {
                Application.Exit();
            }
        }

        /// <summary>
        /// Hosts the aquarium in each screensaver window without menus, developer tools, zoom, or a cursor.
        /// </summary>
        static async void Start(Form form, string dir, int index)
        {
            try
            {
                var view = new WebView2();
                view.Dock = DockStyle.Fill;
                view.DefaultBackgroundColor = Water;
                form.Controls.Add(view);

                // Every window passes the same user data folder under Root.
                var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.Root, "WebView2"));
                await view.EnsureCoreWebView2Async(environment);

                CoreWebView2 web = view.CoreWebView2;
                web.Settings.AreDefaultContextMenusEnabled = false;
                web.Settings.AreDevToolsEnabled = false;
                web.Settings.IsStatusBarEnabled = false;
                web.Settings.IsZoomControlEnabled = false;
                web.Settings.AreBrowserAcceleratorKeysEnabled = false;
                await web.AddScriptToExecuteOnDocumentCreatedAsync(
                    "document.documentElement.style.cursor='none';" +
                    "addEventListener('DOMContentLoaded',function(){document.body.style.cursor='none';" +
                    "var c=document.querySelector('canvas');if(c)c.style.cursor='none';});");
                // The reserved .invalid host name serves the extracted web folder over https, so
                // the page loads from disk.
                web.SetVirtualHostNameToFolderMapping("ambient-humboldt.invalid", Path.Combine(dir, "web"),
                    CoreWebView2HostResourceAccessKind.Allow);

                web.NavigationCompleted += (sender, e) => Program.Log("screen " + index + " loaded: " + e.IsSuccess);
                // Example: TickCount 1000 and index 2 give seed 1000 + 2 × 7919 = 16838.
                web.Navigate("https://ambient-humboldt.invalid/index.html?seed=" + (Environment.TickCount + index * 7919));
                views.Add(view);
            }
            catch (Exception ex)
            {
                Program.Log(ex.ToString());
            }
        }

        static async void Report()
        {
            try
            {
                foreach (WebView2 view in views)
                {
                    // An exception from one view's script jumps to the catch, so the remaining
                    // views are not queried.
                    Program.Log("test: " + await view.CoreWebView2.ExecuteScriptAsync(
                        "JSON.stringify((function(){var s=window.ambientHumboldt.stats();" +
                        "return {frames:s.frames,fps:Math.round(s.fps),fish:s.fish,canvas:s.canvas};})())"));
                }
                if (views.Count == 0)
                    Program.Log("test: no view is ready");
            }
            catch (Exception ex)
            {
                Program.Log(ex.ToString());
            }
        }
    }
}
