/*
 * Program entry point, kept to one instance per session by a named mutex. A second launch posts a
 * hello request to the running instance's local port and exits. The first instance forces software
 * rendering, logs unhandled exceptions, loads the theme and then starts the app components in
 * order. If startup fails it shows the log location and quits. Theme merges an embedded XAML
 * dictionary into the app resources and looks up brushes and styles by key.
 */
using System;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace NoodlePet {
    internal static class Program {
        public const string Version = "1.2.0";
        public static readonly string AppName = L.T("拉麵", "Lamian");

        [STAThread]
        static void Main() {
            bool created;
            // The mutex stays owned for the whole using block, so until app.Run returns.
            using (var once = new Mutex(true, @"Local\NoodlePet.SingleInstance", out created)) {
                if (!created) { HelloRunningPet(); return; }   // already running: ask it to show itself
                RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
                var store = Store.Load();
                // Closing windows never ends the app; something must call Shutdown explicitly.
                var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                // Marking it handled keeps the app running after an exception on the UI thread.
                app.DispatcherUnhandledException += delegate(object s, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) {
                    Store.LogError(e.Exception); e.Handled = true;
                };
                AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) {
                    Store.LogError(e.ExceptionObject as Exception);
                };
                // Declared outside the try so the catch can dispose a tray that was already
                // created.
                Tray tray = null; Brain brain = null;
                try {
                    Theme.Load(app);
                    brain = new Brain(store);
                    tray = new Tray(brain);
                    brain.Start(tray);
                } catch (Exception e) {
                    Store.LogError(e);
                    // Tray is still null if the failure came before it was built.
                    if (tray != null) tray.Dispose();
                    System.Windows.Forms.MessageBox.Show(AppName + L.T(" 啟動失敗：", " failed to start: ") + e.Message +
                        L.T("\n\n詳細內容在 ", "\n\nDetails are in ") + (Store.Dir + @"\error.log"), AppName);
                    return;
                }
                // Hooked only after startup succeeded, so both references are set.
                app.Exit += delegate { brain.Shutdown(); tray.Dispose(); };
                app.SessionEnding += delegate { brain.Shutdown(); };
                app.Run();
            }
        }

        // A second launch while one runs means "make yourself seen"; if the running
        // instance cannot be reached, the request is silently dropped.
        static void HelloRunningPet() {
            try {
                using (var client = new WebClient()) {
                    // A null proxy sends the loopback request straight to the local port.
                    client.Proxy = null;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    client.UploadString("http://127.0.0.1:" + Store.Load().Config.claudePort + "/hello", "{}");
                }
            } catch { }
        }
    }

    internal static class Theme {
        /// <summary>
        /// Must run before Brush or Style lookups, since FindResource throws for a missing key.
        /// </summary>
        public static void Load(Application app) {
            using (var stream = Res.Open("Theme.xaml"))
                app.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Load(stream));
        }
        public static Brush Brush(string key) { return (Brush)Application.Current.FindResource(key); }
        public static Style Style(string key) { return (Style)Application.Current.FindResource(key); }
    }
}
