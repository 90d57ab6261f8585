/*
 * Provides a search box that the camera can fill. A barcode detector watches the camera preview
 * and, while the box is empty, submits the first barcode it reads as a search. Subclasses inflate
 * their own layout and pass it to the OnCreateView(View) overload, which binds the search box,
 * camera switch and preview surface; submitted queries go to the overridable DoSearch. The camera
 * source starts when the preview surface is created and stops when it is destroyed. The switch
 * only shows or hides the surface and requests camera permission when needed. ResetSearch empties
 * the box so that scanning can fill it again.
 */
using System;
using Android;
using Android.Content.PM;
using Android.Gms.Vision;
using Android.Gms.Vision.Barcodes;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.Content;
using Android.Util;
using Android.Views;
using Android.Widget;
using Quanevel.Mobile.Android.Activities;

namespace Quanevel.Mobile.Android.Fragments;

public class BaseSearchFragment : global::Android.Support.V4.App.Fragment, ISurfaceHolderCallback, Detector.IProcessor
{
    /// <summary>
    /// Request code sent with the camera permission request and matched again in
    /// OnRequestPermissionsResult.
    /// </summary>
    private const int REQUEST_CAMERA = 0;
    private SurfaceView _cameraSurface;
    private BarcodeDetector _barcodeDetector;
    private CameraSource _cameraSource;
    protected SearchView _search;
    protected Switch _cameraSwitch;
    public TextView _lastUpdateText;

    public override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
    }

    /// <summary>
    /// This is an overload, not the framework override. Subclasses call it after inflating their
    /// own layout. A search box already bound in this view keeps its one submit handler; a new
    /// view, as when the fragment's view is created again, gets its own search box bound.
    /// </summary>
    public View OnCreateView(View view)
    {
        // Binds a search box when none is bound yet, or when looking up the stored id in this view
        // returns a different SearchView object.
        if (_search == null || view.FindViewById<SearchView>(_search.Id) != _search)
        {
            _search = view.FindViewById<SearchView>(Resource.Id.Search);
            _search.SetQueryHint(GetSearchHint());
            _search.QueryTextSubmit += delegate
            {
                DoSearch(_search.Query);
            };
        }

        _cameraSurface = view.FindViewById<SurfaceView>(Resource.Id.surfaceView);
        _cameraSwitch = view.FindViewById<Switch>(Resource.Id.cameraSwitch);
        _cameraSwitch.CheckedChange += delegate
        {
            DoToggleCamera();
        };
        // Only on devices that report a camera is the switch enabled and shown and the detector
        // bound; elsewhere BindCamera never runs and _cameraSource stays null.
        if (Activity.PackageManager.HasSystemFeature(PackageManager.FeatureCamera))
        {
            _cameraSwitch.Enabled = true;
            _cameraSwitch.Visibility = ViewStates.Visible;
            BindCamera();
        }

        _lastUpdateText = view.FindViewById<TextView>(Resource.Id.lastUpdateText);
        return view;
    }

    protected virtual string GetSearchHint()
    {
        return "";
    }

    private void BindCamera()
    {
        // Only Code 128, Data Matrix and EAN-13 barcodes are decoded.
        _barcodeDetector = new BarcodeDetector.Builder(Activity).SetBarcodeFormats(BarcodeFormat.Code128 | BarcodeFormat.DataMatrix | BarcodeFormat.Ean13).Build();
        DisplayMetrics displayMetrics = new DisplayMetrics();
        Activity.WindowManager.DefaultDisplay.GetMetrics(displayMetrics);
        int width = displayMetrics.WidthPixels;
        int height = displayMetrics.HeightPixels;
        _cameraSource = new CameraSource.Builder(Activity, _barcodeDetector).SetRequestedPreviewSize(width, height).SetAutoFocusEnabled(true).Build();
        // The fragment itself receives both the surface lifecycle callbacks and the detection
        // results.
        _cameraSurface.Holder.AddCallback(this);
        _barcodeDetector.SetProcessor(this);
    }

    public void ReceiveDetections(Detector.Detections detections)
    {
        // A non-empty query blocks detections from replacing it, so one scan yields one search
        // until ResetSearch clears the box.
        if (!string.IsNullOrWhiteSpace(_search.Query))
            return;
        var barcodes = detections.DetectedItems;
        if (barcodes.Size() > 0)
        {
            // Only the first detected barcode is used, even when several are in view.
            var result = ((Barcode) barcodes.ValueAt(0)).RawValue;
            Activity.RunOnUiThread(() =>
            {
                // Passing true submits the query, which fires the submit handler and so reaches
                // DoSearch.
                _search.SetQuery(result, true);
            });
        }
    }

    public void Release()
    {
    }

    public void SurfaceChanged(ISurfaceHolder holder, [GeneratedEnum] Format format, int width, int height)
    {
    }

    public void SurfaceCreated(ISurfaceHolder holder)
    {
        // An InvalidOperationException from starting the camera is caught here, and the preview
        // then stays empty.
        try
        {
            _cameraSource.Start(_cameraSurface.Holder);
        }
        catch (InvalidOperationException)
        {
        }
    }

    public void SurfaceDestroyed(ISurfaceHolder holder)
    {
        _cameraSource.Stop();
    }

    public void ResetSearch()
    {
        // Clears the box without submitting and re-enables it, so the next detection can fill it
        // again.
        _search.SetQuery("", false);
        _search.Enabled = true;
    }

    public virtual void DoToggleCamera()
    {
        // The host must be a MainActivity, or this cast throws.
        MainActivity activity = (MainActivity) Activity;
        if (_cameraSwitch.Checked)
        {
            // The screen is kept on as soon as the switch turns on, even while the permission
            // request is still pending.
            activity.BeginKeepScreenOn();
            if (ContextCompat.CheckSelfPermission(Context, Manifest.Permission.Camera) == Permission.Granted)
            {
                _cameraSurface.Visibility = ViewStates.Visible;
            }
            else
            {
                // The surface stays hidden until OnRequestPermissionsResult receives the answer.
                RequestPermissions(new string[] { Manifest.Permission.Camera }, REQUEST_CAMERA);
            }
        }
        else
        {
            activity.EndKeepScreenOn();
            _cameraSurface.Visibility = ViewStates.Invisible;
        }
    }

    public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
    {
        if (requestCode == REQUEST_CAMERA)
        {
            // Only the camera permission is requested, so the first result decides. A denial or an
            // empty result unchecks the switch, which runs DoToggleCamera again and ends
            // keep-screen-on.
            if (grantResults.Length > 0 && grantResults[0] == Permission.Granted)
            {
                _cameraSurface.Visibility = ViewStates.Visible;
            }
            else
            {
                _cameraSwitch.Checked = false;
            }
        }
    }

    /// <summary>
    /// Receives each submitted query; does nothing unless overridden.
    /// </summary>
    protected virtual void DoSearch(string query) { }
}
