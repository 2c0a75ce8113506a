/*
 * Opens a camera through OpenCvSharp's DirectShow backend, then serves HTTP on localhost port
 * 9696, where GET /api/shot saves a JPEG frame to the working directory and /api/settings sets the
 * capture's Settings property. Main spins until GET /api/exit sets the shared exiting flag, then
 * disposes the camera. The static capture is shared by Main and every controller instance.
 */
using System;
using System.IO;
using EmbedIO;
using EmbedIO.WebApi;
using EmbedIO.Routing;
using OpenCvSharp;

namespace WebcamCapture {
    public class Program: WebApiController {

        /// <summary>
        /// Volatile so Main's spinning loop sees the write made on a request thread.
        /// </summary>
        static volatile bool exiting = false;
        static VideoCapture capture;

        static WebServer CreateWebServer(string url) {
            var server = new WebServer(o => o
                    .WithUrlPrefix(url)
                    .WithMode(HttpListenerMode.EmbedIO))
                .WithLocalSessionManager()
                .WithWebApi("/api", m => m
                    .WithController<Program>())
                .WithModule(new EmbedIO.Actions.ActionModule(
                    "/", HttpVerbs.Any, ctx => ctx.SendStringAsync("Hello", "text/html", System.Text.Encoding.UTF8)));

            // Listen for state changes.
            server.StateChanged += (s, e) => Console.WriteLine($"HTTP Server status: {e.NewState}");
            return server;
        }

        [Route(HttpVerbs.Get, "/exit")]
        public void HttpExit() {
            exiting = true;
        }

        [Route(HttpVerbs.Get, "/shot")]
        public void HttpShot([QueryField] string filename) {
            if ( String.IsNullOrEmpty(filename) ) {
                // A sortable timestamp with colons swapped for hyphens, so the default name has no
                // colons.
                filename = System.DateTime.Now.ToString("s").Replace(':','-');
            }
            // The check is case-sensitive: "shot" becomes "shot.jpg", and "a.JPG" becomes
            // "a.JPG.jpg".
            if ( (!filename.EndsWith(".jpg")) && (!filename.EndsWith(".jpeg")) ) {
                filename += ".jpg";
            }
            var baseDir = Path.GetFullPath(Directory.GetCurrentDirectory());
            // Without the trailing separator, a base of "C:\cam" would also prefix
            // "C:\cam2\x.jpg".
            if ( !baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ) {
                baseDir += Path.DirectorySeparatorChar;
            }
            string fullPath;
            try {
                // Relative names resolve against the working directory, and an ArgumentException
                // is treated as a rejected name.
                fullPath = Path.GetFullPath(filename);
            } catch (ArgumentException) {
                fullPath = null;
            }
            // Only names that resolve inside the working directory are saved, compared without
            // regard to case.
            if ( fullPath == null || !fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ) {
                Console.WriteLine("ERROR - file didn't save - " + filename);
                return;
            }
            var frame = new Mat();
            // The lock keeps concurrent shot requests from interleaving their two reads.
            lock (capture) {
                capture.Read(frame); // dummy read asks camera to refresh buffer
                capture.Read(frame); // asks for a fresh image
            }
            if (frame.Empty()) {
                Console.WriteLine("N/A - no image");
            } else {
                if ( frame.SaveImage(filename) ) {
                    Console.WriteLine("OK - " + filename);
                    // The filename is sent back only on success, so the other outcomes return an
                    // empty response.
                    HttpContext.SendStringAsync(filename, "text/html", System.Text.Encoding.UTF8).Wait();
                } else {
                    Console.WriteLine("ERROR - file didn't save - " + filename);
                }
            }
            frame.Dispose();
        }

        [Route(HttpVerbs.Get, "/settings")]
        public void HttpSettings() {
            capture.Set(VideoCaptureProperties.Settings, 0);
        }

        static void Main(string[] args) {
            // Startup
            Console.WriteLine("Starting camera");
            // Camera index 1 is used when there is no argument or it does not parse.
            int cameraId = 1;
            if ( (args.Length > 0) && (!int.TryParse(args[0], out cameraId)) ) {
                cameraId = 1;
            }
            capture = new VideoCapture();
            capture.Open(cameraId, VideoCaptureAPIs.DSHOW);
            // These are requested sizes, which the driver may not honour.
            capture.FrameWidth = 2448;
            capture.FrameHeight = 2592;
            if ( ! capture.IsOpened() )
                throw new Exception("capture initialization failed");

            Console.WriteLine("Engine: " + capture.GetBackendName());
            Console.WriteLine("Ready: capturing #" + cameraId);

            // Run webserver:
            Console.WriteLine("Starting HTTP server");
            var server = CreateWebServer("http://localhost:9696/");
            // The server runs in the background, so Main keeps the process alive with the loop
            // below.
            _ = server.RunAsync();
            while ( ! exiting ) {
            }
            capture.Dispose();
            Console.WriteLine("Done");
        }
    }
}
