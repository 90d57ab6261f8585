/*
 * Shows one drug at one stock point in a dialog and sends a corrected stock count to the server.
 * NewInstance packs the drug and the stock point into the fragment arguments as JSON. OnCreate
 * reads them back, and OnCreateView binds the layout, fills the fields and wires two buttons. The
 * pack button toggles the pack identifier at the end of the typed count. The update button refuses
 * text with a minus sign; otherwise it calls DoUpdate to PUT the count and reports the outcome.
 * After an update attempt the dialog dismisses itself, and OnDismiss asks the target
 * DispensaryStocktakeFragment to reset its search.
 */
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V4.Graphics.Drawable;
using Android.Text;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Quanevel.Mobile.Android.Activities;
using Quanevel.Mobile.Android.Classes;

namespace Quanevel.Mobile.Android.Fragments
{
    public class DispensaryStocktakeDrugFragment : DialogFragment
    {
        /// <summary>
        /// Set only in OnCreate from the JSON arguments, and read by OnCreateView, the click
        /// handlers and DoUpdate, so OnCreate must run before any of them.
        /// </summary>
        private Drug _drug;
        private StockPoint _stockPoint;
        private TextView _nameText;
        private TextView _pharmacodeValueText;
        private TextView _packsizeValueText;
        private TextView _stockOnOrderValueText;
        private TextView _sohAllText;
        private TextView _lastReceivedText;
        private TextView _lastDispensedText;
        private TextView _lastStocktakeText;
        private TextView _stockPointText;
        /// <summary>
        /// DoUpdate sends this box's text exactly as it stands, including any pack identifier added
        /// by the pack button.
        /// </summary>
        private EditText _sohEdit;
        private ImageView _drugImage;

        /// <summary>
        /// Each object is serialised to a JSON string so it can travel in the argument bundle,
        /// which Android keeps with the fragment and hands back when the fragment is recreated.
        /// </summary>
        public static DispensaryStocktakeDrugFragment NewInstance(Drug drug, StockPoint stockPoint)
        {
            var bundle = new Bundle();
            bundle.PutString("drug", JsonConvert.SerializeObject(drug));
            bundle.PutString("stockPoint", JsonConvert.SerializeObject(stockPoint));

            return new DispensaryStocktakeDrugFragment
            {
                Arguments = bundle
            };
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // These keys must match the ones written in NewInstance, or the fields are left
            // without their data.
            _drug = JsonConvert.DeserializeObject<Drug>(Arguments.GetString("drug"));
            _stockPoint = JsonConvert.DeserializeObject<StockPoint>(Arguments.GetString("stockPoint"));
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.fragment_dispensary_stocktake_drug, container, false);

            _nameText = view.FindViewById<TextView>(Resource.Id.fragment_stocktake_dispensary_value_drug_name);
            _pharmacodeValueText = view.FindViewById<TextView>(Resource.Id.fragment_stocktake_dispensary_value_pharmacode);
            _packsizeValueText = view.FindViewById<TextView>(Resource.Id.fragment_stocktake_dispensary_value_packsize);
            _stockOnOrderValueText = view.FindViewById<TextView>(Resource.Id.fragment_retailorder_stock_on_order_value);
            _sohAllText = view.FindViewById<TextView>(Resource.Id.fragment_retailorder_value_soh_all);
            _lastReceivedText = view.FindViewById<TextView>(Resource.Id.fragment_retailorder_value_last_received);
            _lastDispensedText = view.FindViewById<TextView>(Resource.Id.fragment_stocktake_dispensary_value_last_dispensed);
            _lastStocktakeText = view.FindViewById<TextView>(Resource.Id.fragment_retailorder_value_last_stocktake);
            _stockPointText = view.FindViewById<TextView>(Resource.Id.fragment_stocktake_dispensary_value_stock_point);
            _sohEdit = view.FindViewById<EditText>(Resource.Id.fragment_retailorder_edit);
            _sohEdit.SetFilters(new IInputFilter[] { new DispensaryStockOnHandInputFilter() });
            _drugImage  = view.FindViewById<ImageView>(Resource.Id.fragment_stocktake_dispensary_drug_image);

            var updateButton = view.FindViewById<Button>(Resource.Id.fragment_stocktake_dispensary_drug_update_button);
            // The handler is async so the request doesn't block the UI thread. The code after each
            // await here resumes on the UI thread, which the toasts and view updates need.
            updateButton.Click += async (object sender, EventArgs e) =>
            {
                // A minus sign anywhere in the text refuses the update, so "-3" and "3-" are both
                // rejected. This is the only branch that leaves the dialog open.
                if (!_sohEdit.Text.Contains("-"))
                {
                    try
                    {
                        var response = await DoUpdate();
                        if (response.IsSuccessStatusCode)
                        {
                            // The last-update line on the target compares the count the dialog was
                            // opened with, taken from _drug.StockOnHand through the same formatter
                            // as the prefill, with the text that was sent.
                            Toast.MakeText(Activity, "Updated successfully", ToastLength.Short).Show();
                            (TargetFragment as DispensaryStocktakeFragment)._lastUpdateText.Text = "Last update: " + _drug.Pharmacode + " " + _drug.Name + " From " + StringHelper.GetStockOnHandFriendlyDisplay(_drug.StockOnHand, _drug.PackSize) + " to " + _sohEdit.Text;
                        }
                        else if (response != null)
                        {
                            // On a failed status the body is read as an ErrorResponse. The error?.
                            // guard keeps a null result from throwing, so the toast still shows
                            // the status code.
                            var error = JsonConvert.DeserializeObject<ErrorResponse>(await response.Content.ReadAsStringAsync());
                            Toast.MakeText(Activity, response.StatusCode + ": " + error?.ErrorMessage, ToastLength.Short).Show();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Timeouts and cancelled requests surface as TaskCanceledException, and
                        // transport failures as HttpRequestException. Both get the same generic
                        // toast and are not reported to the server.
                        if (ex is TaskCanceledException || ex is HttpRequestException)
                        {
                            Toast.MakeText(Activity, "Unable to connect to server", ToastLength.Short).Show();
                        }
                        else
                        {
                            Toast.MakeText(Activity, ex.Message, ToastLength.Short).Show();

                            var httpClient = QuanevelHttpClient.Instance(Activity);
                            // Non-network exceptions are reported to the server; a report that
                            // can't be sent is dropped, as the message was already shown.
                            await httpClient.PostClientExceptionAsync(ex);
                        }
                    }
                    // Runs after success, a failed status or a caught exception alike. Closing the
                    // dialog then reaches OnDismiss, which resets the search.
                    Dismiss();
                }
                else
                {
                    Toast.MakeText(Activity, "Cannot update negative SOH quantity", ToastLength.Short).Show();
                }
            };

            var packButton = view.FindViewById<Button>(Resource.Id.fragment_stocktake_dispensary_drug_pack_button);
            // If the pack identifier is present anywhere, every occurrence is removed. If it is
            // absent, it is appended, but only to non-empty text. Setting Text moves the caret, so
            // it is put back at the end each time.
            packButton.Click += (object sender, EventArgs e) =>
            {
                if (_sohEdit.Text.Contains(StringHelper.PackIdentifier))
                {
                    _sohEdit.Text = _sohEdit.Text.Replace(StringHelper.PackIdentifier, string.Empty);
                    _sohEdit.SetSelection(_sohEdit.Text.Length);
                }
                else
                {
                    if (!string.IsNullOrEmpty(_sohEdit.Text))
                    {
                        _sohEdit.Text = _sohEdit.Text + StringHelper.PackIdentifier;
                        _sohEdit.SetSelection(_sohEdit.Text.Length);
                    }
                }
            };

            // Load drug image
            if (!string.IsNullOrEmpty(_drug.Photo))
            {
                // Photo is read as base64. GetBitmap returns null on bad data, and the image view
                // then keeps whatever the layout gives it.
                var bitmap = GetBitmap(_drug.Photo);
                if (bitmap != null)
                {
                    var rounded = RoundedBitmapDrawableFactory.Create(Resources, bitmap);
                    // The corner radius is in pixels, not density-independent units.
                    rounded.CornerRadius = 10F;
                    _drugImage.SetImageDrawable(rounded);
                }
            }

            // Set before all the text below, so every number and date in this dialog is formatted
            // for en-NZ; the thread's own culture comes back after them.
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-NZ");
            _nameText.Text = _drug.Name;
            _pharmacodeValueText.Text = _drug.Pharmacode;
            _packsizeValueText.Text = _drug.PackSize.ToString();
            // Shows this stock point's StockOnOrder, then StockOnOrderAllDispensaryStockPoints in
            // brackets, each followed by the pack identifier, e.g. 2 and 6 shown with the
            // identifier after each number.
            _stockOnOrderValueText.Text = $"{_drug.StockOnOrder}{StringHelper.PackIdentifier} ({_drug.StockOnOrderAllDispensaryStockPoints}{StringHelper.PackIdentifier})";
            _sohAllText.Text = StringHelper.GetStockOnHandFriendlyDisplay(_drug.StockOnHandAllStockPoints, _drug.PackSize);
            _lastReceivedText.Text = StringHelper.GetDateFriendlyDisplay(_drug.LastReceived);
            _lastDispensedText.Text = StringHelper.GetDateFriendlyDisplay(_drug.LastDispensed);
            _lastStocktakeText.Text = StringHelper.GetDateFriendlyDisplay(_drug.LastStocktake);
            _stockPointText.Text = _stockPoint.Name;
            // Prefilled through the same formatter that later supplies the "From" value of the
            // last-update line.
            _sohEdit.Text = StringHelper.GetStockOnHandFriendlyDisplay(_drug.StockOnHand, _drug.PackSize);
            Thread.CurrentThread.CurrentCulture = culture;

            return view;
        }

        /// <summary>
        /// Runs on every close, so the dialog must be shown with a DispensaryStocktakeFragment set
        /// as its target fragment.
        /// </summary>
        public override void OnDismiss(IDialogInterface dialog)
        {
            (TargetFragment as DispensaryStocktakeFragment).ResetSearch();
            base.OnDismiss(dialog);
        }

        /// <summary>
        /// Gets Bitmap image from base64 string
        /// </summary>
        private Bitmap GetBitmap(string photo)
        {
            // Invalid base64 throws FormatException, which is caught, and BitmapFactory returns
            // null for bytes it can't decode, so either failure ends in null.
            try
            {
                var decodedByte = Convert.FromBase64String(photo);
                return BitmapFactory.DecodeByteArray(decodedByte, 0, decodedByte.Length);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Activity must be a MainActivity, whose Staff supplies the staff id sent with the count.
        /// </summary>
        private async Task<HttpResponseMessage> DoUpdate()
        {
            var mainActivity = (MainActivity)Activity;
            var httpClient = QuanevelHttpClient.Instance(mainActivity);

            // Each value is inserted into the query string as it stands.
            var uriString = $"Drug?pharmacode={_drug.Pharmacode}&staffId={mainActivity.Staff.Id}&stockPointId={_stockPoint.Id}&soh={_sohEdit.Text}";
            // When ServerAddress is null, the null-conditional gives null and the result is only
            // the relative query string.
            var uri = httpClient.ServerAddress?.ToString() + uriString;
            // ConfigureAwait(false) lets this method resume off the UI thread, which is safe here
            // because nothing after the await touches a view. The handler's own await still
            // returns to the UI thread.
            return await httpClient.PutAsync(uri).ConfigureAwait(false);
        }
    }
}
