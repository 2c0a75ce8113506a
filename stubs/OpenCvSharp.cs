// Stand-in for an OpenCvSharp camera, as there is none here: only the members Program.cs calls.
// Camera N shows the image file that CAMERA<N> names; frames are saved as JPEG with System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace OpenCvSharp {
    public enum VideoCaptureAPIs { DSHOW = 700 }
    public enum VideoCaptureProperties { Settings = 37 }

    public class Mat : IDisposable {
        internal Bitmap Frame;

        public bool Empty() => Frame == null;

        public void Dispose() => Frame?.Dispose();

        public bool SaveImage(string fileName) {
            try { Frame.Save(fileName, ImageFormat.Jpeg); } catch (Exception) { return false; }
            return true;
        }
    }

    public class VideoCapture : IDisposable {
        int index; string picture; VideoCaptureAPIs api;
        public int FrameWidth { get; set; }
        public int FrameHeight { get; set; }

        public bool Open(int index, VideoCaptureAPIs apiPreference) {
            this.index = index;
            api = apiPreference;
            picture = Environment.GetEnvironmentVariable("CAMERA" + index);
            if (!File.Exists(picture)) picture = null;
            return IsOpened();
        }

        public bool IsOpened() => picture != null;

        public string GetBackendName() => api.ToString();

        public bool Read(Mat image) {
            image.Frame?.Dispose();
            using (var source = Image.FromFile(picture)) image.Frame = new Bitmap(source, FrameWidth, FrameHeight);
            return true;
        }

        // Prints what DirectShow shows in a dialog.
        public bool Set(VideoCaptureProperties propertyId, double value) {
            Console.WriteLine($"Camera #{index} settings: picture {picture}, frame {FrameWidth}x{FrameHeight}");
            return true;
        }

        public void Dispose() => picture = null;
    }
}
