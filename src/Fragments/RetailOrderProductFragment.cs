/*
 * Shows one retail order line in a dialog and sends a new order quantity for it. NewInstance
 * carries the item, the order and the search text in the fragment arguments, and OnCreate restores
 * them. OnCreateView fills the fields and wires the update button, which parses and range-checks
 * the quantity before DoUpdate PUTs it. On success, the order returned by the server and the typed
 * text are passed to the target RetailOrderFragment through UpdateSelectedOrder. OnDismiss resets
 * that fragment's search on every close.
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
    public class RetailOrderProductFragment : DialogFragment
    {
        private RetailOrderItem _product;
        private RetailOrder _retailOrder;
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
        private EditText _orderQuantityEdit;
        /// <summary>
        /// The text the product was found by. It stands in for the PLU code when PluCode is zero or
        /// less.
        /// </summary>
        private string _searchValue;

        /// <summary>
        /// The search text goes in as a plain string; the two objects are serialised to JSON so the
        /// bundle can hold them.
        /// </summary>
        public static RetailOrderProductFragment NewInstance(RetailOrderItem product, RetailOrder retailOrder, string searchValue)
        {
            var bundle = new Bundle();
            bundle.PutString("product", JsonConvert.SerializeObject(product));
            bundle.PutString("retailOrder", JsonConvert.SerializeObject(retailOrder));
            bundle.PutString("searchValue", searchValue);

            return new RetailOrderProductFragment
            {
                Arguments = bundle
            };
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            _product = JsonConvert.DeserializeObject<RetailOrderItem>(Arguments.GetString("product"));
            _retailOrder = JsonConvert.DeserializeObject<RetailOrder>(Arguments.GetString("retailOrder"));
            // These keys must match the ones NewInstance writes.
            _searchValue = Arguments.GetString("searchValue");
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.fragment_retailorder_product, container, false);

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
            _orderQuantityEdit = view.FindViewById<EditText>(Resource.Id.fragment_retailorder_order_quantity_edit);
            // The filter limits what can be typed. The click handler still parses and range-checks
            // the text before anything is sent.
            _orderQuantityEdit.SetFilters(new IInputFilter[] { new DispensaryOrderInputFilter() });

            var updateButton = view.FindViewById<Button>(Resource.Id.fragment_retailorder_product_update_button);
            // The handler is async so the request doesn't block the UI thread, and each await
            // resumes on the UI thread for the toasts and the target update.
            updateButton.Click += async (object sender, EventArgs e) =>
            {
                // Text that does not parse, such as an empty box, is refused before the range
                // checks.
                if (!float.TryParse(_orderQuantityEdit.Text, out float quantity))
                {
                    Toast.MakeText(Activity, "Please enter an order quantity", ToastLength.Short).Show();
                }
                else if (quantity < 0F)
                {
                    Toast.MakeText(Activity, "Cannot update negative order quantity", ToastLength.Short).Show();
                }
                else if (quantity >= 100000F)
                {
                    // Accepted quantities run from 0 up to, but not including, 100000: 99999
                    // passes, while 100000 and -1 are refused here without closing the dialog.
                    Toast.MakeText(Activity, "Order quantity must be less than 100000", ToastLength.Short).Show();
                }
                else
                {
                    try
                    {
                        var response = await DoUpdate();
                        if (response.IsSuccessStatusCode)
                        {
                            // ConfigureAwait(true) keeps the continuation on the UI thread, which
                            // the toast and the call into the target fragment below need.
                            var newOrder = JsonConvert.DeserializeObject<RetailOrder>(await response.Content.ReadAsStringAsync().ConfigureAwait(true));
                            // The target receives a key, which is the PLU code when it is above
                            // zero and the search text otherwise, together with the item, the
                            // typed quantity text and the order the server sent back.
                            Toast.MakeText(Activity, "Updated successfully", ToastLength.Short).Show();
                            (TargetFragment as RetailOrderFragment).UpdateSelectedOrder(_product.PluCode > 0 ? _product.PluCode.ToString() : _searchValue, _product, _orderQuantityEdit.Text, newOrder);
                        }
                        else if (response != null)
                        {
                            // On a failed status the body is read as an ErrorResponse. The error?.
                            // guard keeps a null result from throwing, so the status code is still
                            // shown.
                            var error = JsonConvert.DeserializeObject<ErrorResponse>(await response.Content.ReadAsStringAsync());
                            Toast.MakeText(Activity, response.StatusCode + ": " + error?.ErrorMessage, ToastLength.Short).Show();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Timeouts and cancelled requests (TaskCanceledException) and transport
                        // failures (HttpRequestException) get one generic toast and are not
                        // reported.
                        if (ex is TaskCanceledException || ex is HttpRequestException)
                        {
                            Toast.MakeText(Activity, "Unable to connect to server", ToastLength.Short).Show();
                        }
                        else
                        {
                            Toast.MakeText(Activity, ex.Message, ToastLength.Short).Show();

                            // Any other exception is shown as its message and then sent to the
                            // server through the shared client.
                            var httpClient = QuanevelHttpClient.Instance(Activity);
                            await httpClient.PostClientExceptionAsync(ex);
                        }
                    }
                    // The dialog closes after any attempt, successful or not; only a refused
                    // quantity keeps it open.
                    Dismiss();
                }
            };

            // The name comes from Description. A PluCode of zero or less shows the text NO PLU
            // instead of a number.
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
            // SalePrice is divided by 100 as a float and formatted as currency in the device
            // culture, e.g. 1299 becomes 12.99 with that culture's symbol and separators.
            _sellPriceValueText.Text = (_product.SalePrice / 100F).ToString("C", CultureInfo.CurrentCulture);
            // StockOnOrder, then StockOnOrderAllRetailStockPoints in brackets, e.g. 4 (10).
            _stockOnOrderValueText.Text = $"{_product.StockOnOrder} ({_product.StockOnOrderAllRetailStockPoints})";
            // "0.##" keeps at most two decimals and drops trailing zeros: 2.5 shows as 2.5, 3.0 as
            // 3, and 1.234 as 1.23.
            _sohAllValueText.Text = _product.StockOnHandAllStockPoints.ToString("0.##");
            // Set after the price is formatted, so the price uses the device culture and the dates
            // use en-NZ; the device culture comes back after them.
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-NZ");
            _lastReceivedValueText.Text = StringHelper.GetDateFriendlyDisplay(_product.LastReceived);
            _lastSoldValueText.Text = StringHelper.GetDateFriendlyDisplay(_product.LastSold);
            _lastStocktakeValueText.Text = StringHelper.GetDateFriendlyDisplay(_product.LastStocktake);
            Thread.CurrentThread.CurrentCulture = culture;

            // The prefill uses the device culture, because the culture was restored on the line
            // above.
            _orderQuantityEdit.Text = _product.OrderQuantity.ToString();

            return view;
        }

        /// <summary>
        /// Activity must be a MainActivity, which supplies Staff for the staff id.
        /// </summary>
        private async Task<HttpResponseMessage> DoUpdate()
        {
            var mainActivity = (MainActivity)Activity;
            var httpClient = QuanevelHttpClient.Instance(mainActivity);

            // The filter lets only digits through and the click handler refuses an empty box, so
            // int.Parse gets a whole number.
            var uriString = $"RetailOrders?orderId={_retailOrder.Id}&staffId={mainActivity.Staff.Id}&productId={_product.Id}&quantity={int.Parse(_orderQuantityEdit.Text)}";
            // When ServerAddress is null, only the relative query string remains.
            var uri = httpClient.ServerAddress?.ToString() + uriString;
            // ConfigureAwait(false) is fine here because nothing after it touches a view; the
            // handler's own await returns to the UI thread.
            return await httpClient.PutAsync(uri).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs on every close, so the dialog must be shown with a RetailOrderFragment set as its
        /// target fragment.
        /// </summary>
        public override void OnDismiss(IDialogInterface dialog)
        {
            (TargetFragment as RetailOrderFragment).ResetSearch();
            base.OnDismiss(dialog);
        }
    }
}
