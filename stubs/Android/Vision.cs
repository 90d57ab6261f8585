// Stand-in for Google Play Services Vision: a camera source that, while started, hands each
// barcode that the device's camera sees to its detector's processor on the camera's own thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Gms.Vision.Barcodes;
using Android.OS;
using Android.Util;
using Android.Views;

namespace Android.Gms.Vision
{
    public abstract class Detector : Java.Lang.Object
    {
        internal IProcessor Processor { get; private set; }

        public void SetProcessor(IProcessor processor)
        {
            Processor = processor;
        }

        public interface IProcessor
        {
            void ReceiveDetections(Detections detections);
            void Release();
        }

        public class Detections : Java.Lang.Object
        {
            public Detections(SparseArray detectedItems)
            {
                DetectedItems = detectedItems;
            }

            public SparseArray DetectedItems { get; }
        }
    }

    public class CameraSource : Java.Lang.Object
    {
        internal static readonly List<CameraSource> Started = new List<CameraSource>();
        private readonly Detector _detector;

        private CameraSource(Detector detector)
        {
            _detector = detector;
        }

        /// <summary>
        /// The surface holder is ignored in this stub, unlike Play Services, which opens the camera
        /// and draws its preview on that holder.
        /// </summary>
        public CameraSource Start(ISurfaceHolder surfaceHolder)
        {
            lock (Started)
            {
                Started.Add(this);
            }
            return this;
        }

        public void Stop()
        {
            lock (Started)
            {
                Started.Remove(this);
            }
        }

        /// <summary>
        /// The device's camera sees a barcode. Returns false when no camera source is started.
        /// </summary>
        public static bool See(string rawValue)
        {
            List<CameraSource> started;
            lock (Started)
            {
                started = Started.ToList();
            }
            foreach (var source in started)
            {
                var items = new SparseArray();
                items.Append(0, new Barcode { RawValue = rawValue });
                var processor = source._detector.Processor;
                Looper.MainLooper.OperationStarted();
                new Thread(() =>
                {
                    try
                    {
                        processor?.ReceiveDetections(new Detector.Detections(items));
                    }
                    catch (Exception e)
                    {
                        Looper.MainLooper.Post(_ => Host.Crash(e), null);
                    }
                    finally
                    {
                        Looper.MainLooper.OperationCompleted();
                    }
                }) { Name = "camera" }.Start();
            }
            return started.Count > 0;
        }

        public class Builder
        {
            private readonly Detector _detector;

            public Builder(Context context, Detector detector)
            {
                _detector = detector;
            }

            public Builder SetRequestedPreviewSize(int width, int height)
            {
                return this;
            }

            public Builder SetAutoFocusEnabled(bool autoFocusEnabled)
            {
                return this;
            }

            public CameraSource Build()
            {
                return new CameraSource(_detector);
            }
        }
    }
}

namespace Android.Gms.Vision.Barcodes
{
    [Flags]
    public enum BarcodeFormat
    {
        Code128 = 1,
        DataMatrix = 16,
        Ean13 = 32
    }

    public class Barcode : Java.Lang.Object
    {
        public string RawValue { get; set; }
    }

    public class BarcodeDetector : Detector
    {
        public class Builder
        {
            public Builder(Context context)
            {
            }

            /// <summary>
            /// The formats are ignored, so the detector receives any barcode that See is given,
            /// unlike Play Services, which reports only barcodes of the chosen formats.
            /// </summary>
            public Builder SetBarcodeFormats(BarcodeFormat format)
            {
                return this;
            }

            public BarcodeDetector Build()
            {
                return new BarcodeDetector();
            }
        }
    }
}
