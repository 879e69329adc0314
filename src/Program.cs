using System;
using System.Windows.Forms;

namespace AmbientHumboldt
{
    static class Program
    {
        /// <summary>
        /// Throws when shcore.dll or this export is absent, which sends Main to the older
        /// system-wide SetProcessDPIAware.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("shcore.dll")]
        static extern int SetProcessDpiAwareness(int value);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        [STAThread]
        static int Main(string[] args)
        {
            // Hooked before anything touches the WebView2 types, so their assemblies can be served
            // from the embedded "lib/" resources when Saver first loads them.
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;

            // No argument is treated like "/c". StartsWith also accepts forms such as "/c:1234"
            // that carry a window handle after the switch.
            string mode = args.Length > 0 ? args[0].ToLowerInvariant().Trim() : "/c";
            if (mode.StartsWith("/c"))
            {
                MessageBox.Show(
                    "Ambient Humboldt has no settings.\n\n" +
                    "To close the aquarium, move the mouse or press a key.",
                    "Ambient Humboldt");
                return 0;
            }

            bool test = mode.StartsWith("/w");
            // Any other mode, including the "/p" preview, exits without showing anything.
            if (!mode.StartsWith("/s") && !test)
                return 0;

            // The size of a screen saver depends on the real scale factor. Declare
            // per-monitor DPI awareness and request real monitor bounds.
            try { SetProcessDpiAwareness(2); } catch (Exception) { try { SetProcessDPIAware(); } catch (Exception) { } }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                Run(test);
                return 0;
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
                // Exit code 1 marks a failure whose details went to the log.
                return 1;
            }
        }

        /// <summary>
        /// Mono loads the types of a class's fields when it compiles a method that calls the class, so Main
        /// reaches Saver, and with it the WebView2 assemblies, only through this method, after Resolve is hooked.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void Run(bool test)
        {
            Saver.Run(test);
        }

        static System.Reflection.Assembly Resolve(object sender, ResolveEventArgs args)
        {
            // "Microsoft.Web.WebView2.Core, Version=..." becomes the resource
            // "lib/Microsoft.Web.WebView2.Core.dll". Returning null lets the load fail normally.
            string name = new System.Reflection.AssemblyName(args.Name).Name + ".dll";
            using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("lib/" + name))
            {
                if (stream == null)
                    return null;
                byte[] data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                return System.Reflection.Assembly.Load(data);
            }
        }

        /// <summary>
        /// Extracts the static app and its native libraries into a user directory on first use.
        /// </summary>
        public static string Extract()
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // The executable's UTC write time in ticks, written in hex, so a replaced build gets
            // its own directory.
            var stamp = System.IO.File.GetLastWriteTimeUtc(assembly.Location).Ticks.ToString("x");
            var app = System.IO.Path.Combine(Root, "app-" + stamp);
            var ready = System.IO.Path.Combine(app, "ready");
            // The marker is written only after every file is copied, so an interrupted extraction
            // lacks it and is redone in full.
            if (System.IO.File.Exists(ready))
                return app;

            foreach (string name in assembly.GetManifestResourceNames())
            {
                // Only page and native loader files go to disk. "lib/" assemblies are loaded from
                // memory by Resolve.
                if (!name.StartsWith("web/") && !name.StartsWith("native/"))
                    continue;

                // "web/index.html" becomes "<app>\web\index.html".
                string target = System.IO.Path.Combine(app, name.Replace('/', System.IO.Path.DirectorySeparatorChar));
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                using (System.IO.Stream source = assembly.GetManifestResourceStream(name))
                using (System.IO.FileStream output = System.IO.File.Create(target))
                    source.CopyTo(output);
            }
            System.IO.File.WriteAllText(ready, "");

            // Remove extractions left behind by older builds.
            foreach (string old in System.IO.Directory.GetDirectories(Root, "app-*"))
                if (old != app)
                    try { System.IO.Directory.Delete(old, true); } catch (Exception) { }

            return app;
        }

        /// <summary>
        /// Appends a line to the log beside the saved profile data.
        /// </summary>
        public static void Log(string text)
        {
            // Logging never throws, because it also runs inside Main's failure handler.
            try
            {
                System.IO.Directory.CreateDirectory(Root);
                System.IO.File.AppendAllText(System.IO.Path.Combine(Root, "log.txt"),
                    DateTime.Now.ToString("s") + " " + text + Environment.NewLine);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Local directory for the extracted app, the log and the browser data.
        /// </summary>
        public static readonly string Root = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AmbientHumboldt");
    }
}
