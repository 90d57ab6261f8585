/*
 * Shows one retail product at one stock point in a dialog and, for authorised staff, sends a new
 * stock count for it. NewInstance carries the product, the stock point and the search text in the
 * fragment arguments, and OnCreate restores them before OnCreateView builds the view. Staff who
 * pass neither of the two stocktaking checks get a Close button that only dismisses the dialog.
 * Other staff get an update button that parses and range-checks the count, PUTs it through
 * DoUpdate and, on success, writes a last-update line on the target RetailStocktakeFragment.
 * OnDismiss resets that fragment's search on every close.
 */
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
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
    public class RetailStocktakeProductFragment : DialogFragment
    {
        /// <summary>
        /// Set only in OnCreate from the JSON arguments; the view code, the click handler and
        /// DoUpdate all read it afterwards.
        /// </summary>
        private Product _product;
        private StockPoint _stockPoint;
        private TextView _nameText;
        private TextView _pluCodeValueText;
        private TextView _gxhIdText;
        private TextView _gxhIdValueText;
        private TextView _sellPriceValueText;
        private TextView _stockOnOrderValueText;
        private TextView _sohAllValueText;
        private TextView _lastReceivedValueText;
        private TextView _lastStocktakeValueText;
        private TextView _lastSoldValueText;
        private TextView _stockPointText;
        private EditText _sohEdit;
        /// <summary>
        /// The text the product was found by. It names the product in the last-update line when
        /// PluCode is zero or less.
        /// </summary>
        private string _searchValue;

        /// <summary>
        /// The search text travels as a plain string; the product and the stock point are
        /// serialised to JSON for the bundle.
        /// </summary>
        public static RetailStocktakeProductFragment NewInstance(Product product, StockPoint stockPoint, string searchValue)
        {
            var bundle = new Bundle();
            bundle.PutString("product", JsonConvert.SerializeObject(product));
            bundle.PutString("stockPoint", JsonConvert.SerializeObject(stockPoint));
            bundle.PutString("searchValue", searchValue);

            return new RetailStocktakeProductFragment
            {
                Arguments = bundle
            };
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            _product = JsonConvert.DeserializeObject<Product>(Arguments.GetString("product"));
            _stockPoint = JsonConvert.DeserializeObject<StockPoint>(Arguments.GetString("stockPoint"));
            // These keys must match the ones written in NewInstance.
            _searchValue = Arguments.GetString("searchValue");
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.fragment_retailstocktake_product, container, false);

            _nameText = view.FindViewById<TextView>(Resource.Id.fragment_retailorder_product_name);
            _pluCodeValueText = view.FindViewById<TextView>(Resource.Id.fragment_retailorder_value_plucode);
            _gxhIdValueText = view.FindViewById<TextView>(Resource.Id.fragment_retailorder_value_gxhid);
            _gxhIdText = view.FindViewById<TextView>(Resource.Id.fragment_retailorder_gxhid);
            _sellPriceValueText = view.FindViewById<TextView>(Resource.Id.fragment_retailorder_value_sell_price);
            _stockOnOrderValueText = view.FindViewById<TextView>(Resource.Id.fragment_retailorder_stock_on_order_value);
            _sohAllValueText = view.FindViewById<TextView>(Resource.Id.fragment_retailorder_value_soh_all);
            _lastReceivedValueText = view.FindViewById<TextView>(Resource.Id.fragment_retailorder_value_last_received);
            _lastSoldValueText = view.FindViewById<TextView>(Resource.Id.fragment_retailorder_value_last_sold);
            _lastStocktakeValueText = view.FindViewById<TextView>(Resource.Id.fragment_retailorder_value_last_stocktake);
            // The stock point field is looked up by a dispensary-named id, so this retail layout
            // has to define that id as well.
            _stockPointText = view.FindViewById<TextView>(Resource.Id.fragment_stocktake_dispensary_value_stock_point);
            _sohEdit = view.FindViewById<EditText>(Resource.Id.fragment_retailorder_edit);
            _sohEdit.SetFilters(new IInputFilter[] { new RetailStockOnHandInputFilter(2) });

            var updateButton = view.FindViewById<Button>(Resource.Id.fragment_retailorder_product_update_button);
            // Activity must be a MainActivity. Authorisation is checked once, when the view is
            // built, so the button keeps the same role for the life of the dialog.
            var mainActivity = (MainActivity)Activity;
            if (!mainActivity.Staff.IsAuthorisedRetailStocktaking() && !mainActivity.Staff.IsAuthorisedPocketQuanevelStocktaking())
            {
                // When both checks fail, the update button is relabelled Close and only dismisses
                // the dialog, so nothing is sent.
                updateButton.Text = "Close";
                updateButton.Click += (object sender, EventArgs e) =>
                {
                    Dismiss();
                };
            }
            else
            {
                // The handler is async so the request doesn't block the UI thread, and its awaits
                // resume on the UI thread for the toasts and the target update.
                updateButton.Click += async (object sender, EventArgs e) =>
                {
                    // Unparsable text, such as an empty box, is refused, so the text sent is the
                    // value checked.
                    if (!float.TryParse(_sohEdit.Text, out float quantity))
                    {
                        Toast.MakeText(Activity, "Please enter a SOH quantity", ToastLength.Short).Show();
                    }
                    else if (quantity < 0F)
                    {
                        Toast.MakeText(Activity, "Cannot update negative SOH quantity", ToastLength.Short).Show();
                    }
                    else if (quantity >= 10000F)
                    {
                        // Accepted counts run from 0 up to, but not including, 10000: 9999.5
                        // passes, while 10000 and -1 are refused here and the dialog stays open.
                        Toast.MakeText(Activity, "SOH quantity must be less than 10000", ToastLength.Short).Show();
                    }
                    else
                    {
                        try
                        {
                            var response = await DoUpdate();
                            if (response.IsSuccessStatusCode)
                            {
                                // The last-update line names the product by its PLU code, or by
                                // the search text when PluCode is zero or less. It shows the
                                // StockOnHand the dialog was opened with in "0.##" form, using the
                                // device culture, followed by the typed text, e.g. From 3 to 5.5.
                                Toast.MakeText(Activity, "Updated successfully", ToastLength.Short).Show();
                                (TargetFragment as RetailStocktakeFragment)._lastUpdateText.Text = "Last update: " + (_product.PluCode > 0 ? _product.PluCode.ToString() : _searchValue) + " " + _product.Description + " From " + _product.StockOnHand.ToString("0.##") + " to " + _sohEdit.Text;
                            }
                            else if (response != null)
                            {
                                // On a failed status the body is read as an ErrorResponse. The
                                // error?. guard keeps a null result from throwing, so the status
                                // code still shows.
                                var error = JsonConvert.DeserializeObject<ErrorResponse>(await response.Content.ReadAsStringAsync());
                                Toast.MakeText(Activity, response.StatusCode + ": " + error?.ErrorMessage, ToastLength.Short).Show();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Timeouts and cancelled requests (TaskCanceledException) and
                            // transport failures (HttpRequestException) share one generic toast
                            // and are not reported.
                            if (ex is TaskCanceledException || ex is HttpRequestException)
                            {
                                Toast.MakeText(Activity, "Unable to connect to server", ToastLength.Short).Show();
                            }
                            else
                            {
                                Toast.MakeText(Activity, ex.Message, ToastLength.Short).Show();

                                // Any other exception is shown as its message and then posted to
                                // the server through the shared client.
                                var httpClient = QuanevelHttpClient.Instance(Activity);
                                await httpClient.PostClientExceptionAsync(ex);
                            }
                        }
                        // Closes after any send attempt; only a refused quantity keeps it open.
                        Dismiss();
                    }
                };
            }

            // The name comes from Description. A PluCode of zero or less shows the text NO PLU.
            _nameText.Text = _product.Description;
            if (_product.PluCode > 0)
            {
                _pluCodeValueText.Text = _product.PluCode.ToString();
            }
            else
            {
                _pluCodeValueText.Text = "NO PLU";
            }
            // The label and the value for the corporate id are shown or hidden together. A
            // CorporateId of zero or less hides both.
            if (_product.CorporateId > 0)
            {
                _gxhIdText.Visibility = ViewStates.Visible;
                _gxhIdValueText.Visibility = ViewStates.Visible;
                _gxhIdValueText.Text = _product.CorporateId.ToString();
            }
            else
            {
                _gxhIdText.Visibility = ViewStates.Gone;
                _gxhIdValueText.Visibility = ViewStates.Gone;
            }
            // SalePrice divided by 100 as a float, formatted as currency in the device culture,
            // e.g. 1299 becomes 12.99.
            _sellPriceValueText.Text = (_product.SalePrice / 100F).ToString("C", CultureInfo.CurrentCulture);
            // StockOnOrder, then StockOnOrderAllRetailStockPoints in brackets, e.g. 4 (10).
            _stockOnOrderValueText.Text = $"{_product.StockOnOrder} ({_product.StockOnOrderAllRetailStockPoints})";
            // "0.##" keeps at most two decimals and drops trailing zeros, e.g. 3.0 shows as 3 and
            // 1.234 as 1.23. This is formatted in the device culture, before the switch below.
            _sohAllValueText.Text = _product.StockOnHandAllStockPoints.ToString("0.##");
            // From here on dates, and the stock on hand prefill, are formatted for en-NZ; the
            // thread's own culture comes back after them.
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-NZ");
            _lastReceivedValueText.Text = StringHelper.GetDateFriendlyDisplay(_product.LastReceived);
            _lastSoldValueText.Text = StringHelper.GetDateFriendlyDisplay(_product.LastSold);
            _lastStocktakeValueText.Text = StringHelper.GetDateFriendlyDisplay(_product.LastStocktake);
            _stockPointText.Text = _stockPoint.Name;
            // Under en-NZ the decimal separator is a point, e.g. 2.5. float.TryParse in the
            // handler later reads the text with whatever culture the thread has at click time.
            _sohEdit.Text = _product.StockOnHand.ToString("0.##");
            Thread.CurrentThread.CurrentCulture = culture;

            return view;
        }

        /// <summary>
        /// Activity must be a MainActivity, which supplies Staff for the staff id.
        /// </summary>
        private async Task<HttpResponseMessage> DoUpdate()
        {
            var mainActivity = (MainActivity)Activity;
            var httpClient = QuanevelHttpClient.Instance(mainActivity);

            // soh is the edit text that the click handler parsed; the filter keeps it to a sign,
            // digits and a point, so it needs no URL encoding.
            var uriString = $"Product?productId={_product.Id}&staffId={mainActivity.Staff.Id}&stockPointId={_stockPoint.Id}&soh={_sohEdit.Text}";
            // When ServerAddress is null, only the relative query string remains.
            var uri = httpClient.ServerAddress?.ToString() + uriString;
            // ConfigureAwait(false) is fine here because no view is touched after the await; the
            // handler's own await returns to the UI thread.
            return await httpClient.PutAsync(uri).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs on every close, including from the Close button, so the dialog must be shown with a
        /// RetailStocktakeFragment set as its target fragment.
        /// </summary>
        public override void OnDismiss(IDialogInterface dialog)
        {
            (TargetFragment as RetailStocktakeFragment).ResetSearch();
            base.OnDismiss(dialog);
        }
    }
}
