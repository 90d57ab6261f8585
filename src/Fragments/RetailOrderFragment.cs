/*
 * Screen for editing retail orders: it loads the orders into a spinner, shows the selected order's
 * stock point and value in a header, and each search looks up a product in the selected order and
 * opens an order dialog for it. _orders, reversed from the server's order, is indexed by spinner
 * position whenever it has items; an empty list gives one placeholder row and turns searching off.
 * UpdateSelectedOrder swaps in a changed order, refreshes the header and, when the item count
 * changed, rebuilds the spinner rows. The spinner, header views, search box, last-update text and
 * ResetSearch come from BaseOrderFragment.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using Quanevel.Mobile.Android.Classes;

namespace Quanevel.Mobile.Android.Fragments
{
    public class RetailOrderFragment : BaseOrderFragment
    {
        /// <summary>
        /// Null until GetRetailOrders succeeds; DoSearch treats null and empty alike.
        /// </summary>
        private List<RetailOrder> _orders;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            Activity.SetTitle(Resource.String.title_retail_order);
            var rootView = inflater.Inflate(Resource.Layout.fragment_retail_order, container, false);

            // These views are found before the load starts, since its completion fills them.
            _spinner = rootView.FindViewById<Spinner>(Resource.Id.retail_spinner);
            _stockPointName = rootView.FindViewById<TextView>(Resource.Id.stockpoint_name);
            _orderValue = rootView.FindViewById<TextView>(Resource.Id.order_value);

            base.OnCreateView(rootView);
            GetRetailOrders();

            return rootView;
        }
        
        /// <summary>
        /// Async void and fired from OnCreateView, so _orders is null until the response arrives;
        /// timeout and connection errors get their own message, others show theirs.
        /// </summary>
        protected async void GetRetailOrders()
        {
            var httpClient = QuanevelHttpClient.Instance(Activity);

            try
            {
                // ConfigureAwait(true) returns to the UI thread, which the spinner and toasts
                // below need.
                var response = await httpClient.GetAsync(httpClient.ServerAddress + "RetailOrders").ConfigureAwait(true);
                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadAsStringAsync().ConfigureAwait(true);

                    _orders = JsonConvert.DeserializeObject<List<RetailOrder>>(result);

                    // Reversed in place, so spinner rows run last-to-first relative to the reply.
                    _orders.Reverse();
                    CreateSpinnerAdapter();

                    // Two or more orders open the dropdown for a choice; one order or the
                    // placeholder leaves nothing to choose, so the spinner is disabled.
                    if (_orders.Count >= 2)
                    {
                        _spinner.PerformClick();
                    }
                    else
                        _spinner.Enabled = false;
                }
                else
                {
                    // _orders stays null here, so searches are refused.
                    Toast.MakeText(Activity, "Failed to retrieve retail orders", ToastLength.Short).Show();
                }
            }
            catch (Exception ex)
            {
                if (ex is TaskCanceledException || ex is HttpRequestException)
                {
                    Toast.MakeText(Activity, "Unable to connect to server", ToastLength.Short).Show();
                }
                else
                {
                    Toast.MakeText(Activity, ex.Message, ToastLength.Short).Show();
                }
            }
        }

        /// <summary>
        /// The ItemSelected handler is removed before it is added, so a rebuild leaves one.
        /// </summary>
        protected void CreateSpinnerAdapter()
        {
            var items = new JavaList<IDictionary<string, object>>();

            // Requires _orders to be non-null. Example: two orders give two rows, and none gives
            // one EMPTY row that spinner_ItemSelectedEvent skips.
            if (_orders.Count > 0)
            {
                for (var i = 0; i < _orders.Count; i++)
                {
                    var order = _orders[i];

                    var orderTags = "";

                    // Only the exact status "New Credit" gets the CREDIT tag, with a trailing
                    // space.
                    if (order.Status == "New Credit")
                    {
                        orderTags += "CREDIT ";
                    }

                    items.Add(
                        new JavaDictionary<string, object>()
                        {
                            { "Order Title", order.Supplier + Environment.NewLine + order.Name },
                            { "Created:", order.CreationDate},
                            { "Items:", order.Count},
                            { "Tags", orderTags}
                        });
                }
            }
            else
            {
                _search.Enabled = false;

                items.Add(
                        new JavaDictionary<string, object>()
                        {
                            { "Order Title", "There are no New or Credit New orders to edit, please create one." },
                            { "Created:", ""},
                            { "Items:", ""},
                            { "Tags", "EMPTY"}
                        });
            }

            var adapter = new QuanevelMobileAdapter(Activity,
                                               items,
                                               Resource.Layout.retail_spinner_item,
                                               new[] { "Order Title", "Created:", "Items:", "Tags" },
                                               new[] { Resource.Id.titleone, Resource.Id.titletwo, Resource.Id.data, Resource.Id.tags });

            _spinner.Adapter = adapter;

            _spinner.ItemSelected -= spinner_ItemSelectedEvent;
            _spinner.ItemSelected += spinner_ItemSelectedEvent;
        }

        protected override string GetSearchHint()
        {
            return GetString(Resource.String.search_hint_with_pharmacode);
        }

        /// <summary>
        /// Valid only while _orders has items, which DoSearch checks before any lookup.
        /// </summary>
        protected RetailOrder GetSelectedOrder()
        {
            return _orders[_spinner.SelectedItemPosition];
        }

        /// <summary>
        /// Updates the header for the chosen row; the Count check skips the placeholder, for
        /// example position 0 with an empty list.
        /// </summary>
        protected void spinner_ItemSelectedEvent(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            if (_orders.Count > e.Position)
            {
                // update order header
                _orderValue.Text = string.Format("{0:C}", _orders[e.Position].Cost / 100);
                _stockPointName.Text = _orders[e.Position].StockPointName;
            }
        }

        /// <summary>
        /// Records the change in the last-update text and header, then stores newOrder at the
        /// selected position; an equal item count only replaces the element, and a different one
        /// rebuilds the rows.
        /// </summary>
        public void UpdateSelectedOrder(string productIdentifier, RetailOrderItem product, string newQuantity, RetailOrder newOrder)
        {
            _lastUpdateText.Text = $"Last update: {productIdentifier} {product.Description} From {product.OrderQuantity} to {newQuantity} in order {newOrder.Name}";

            _orderValue.Text = string.Format("{0:C}", newOrder.Cost / 100);

            // a line added from no order qty, or removed at no order qty, changes the item count
            if (newOrder.Count != _orders[_spinner.SelectedItemPosition].Count)
            {
                _orders[_spinner.SelectedItemPosition] = newOrder;

                // The position is taken before the rebuild and reselected after it, so the same
                // order stays selected.
                var position = _spinner.SelectedItemPosition;
                CreateSpinnerAdapter();
                _spinner.SetSelection(position);
            }
            else
            {
                _orders[_spinner.SelectedItemPosition] = newOrder;
            }
        }

        /// <summary>
        /// Searching is disabled during the lookup to block a second scan; it is re-enabled through
        /// ResetSearch unless the dialog opens. Without loaded orders there is nothing to search.
        /// </summary>
        protected override async void DoSearch(string query)
        {
            if (_orders == null || _orders.Count == 0)
            {
                Toast.MakeText(Activity, "Please select a valid order and try again", ToastLength.Short).Show();
            }
            else
            {
                // While a lookup or its dialog is pending _search is disabled, so another query is
                // dropped silently.
                if (_search.Enabled)
                {
                    _search.Enabled = false;
                    var product = await GetProduct(query);

                    if (product != null)
                    {
                        OrderProduct(product, query);
                    }
                    else
                        ResetSearch();
                }
            }
        }

        /// <summary>
        /// Awaited HTTP lookup that leaves the UI thread free; returns null after showing a toast on
        /// any failure.
        /// </summary>
        private async Task<RetailOrderItem> GetProduct(string searchValue)
        {
            var httpClient = QuanevelHttpClient.Instance(Activity);

            try
            {
                // The search value is encoded for the query string.
                var response = await httpClient.GetAsync(httpClient.ServerAddress + $"RetailOrderItem?searchValue={Uri.EscapeDataString(searchValue)}&orderId={GetSelectedOrder().Id}");
                // The body is read before the status check so an error reply can supply its
                // message.
                var result = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<RetailOrderItem>(result);
                }
                else
                {
                    // An empty body falls back to "Search failed"; text that is not JSON throws
                    // and is handled below.
                    var errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(result);
                    Toast.MakeText(Activity, errorResponse?.ErrorMessage ?? "Search failed", ToastLength.Short).Show();
                }
            }
            catch (Exception ex)
            {
                // HttpClient reports a timeout as TaskCanceledException, so it shares the
                // connection message.
                if (ex is TaskCanceledException || ex is HttpRequestException)
                {
                    Toast.MakeText(Activity, "Unable to connect to server", ToastLength.Short).Show();
                }
                else
                {
                    // Other errors are sent to the server first, and the toast says whether that
                    // worked.
                    if (await httpClient.PostClientExceptionAsync(ex))
                    {
                        Toast.MakeText(Activity, "Error reading medicine - error details sent to Quanevel Mobile Server", ToastLength.Short).Show();
                    }
                    else
                    {
                        Toast.MakeText(Activity, $"Error reading medicine - {ex.Message}", ToastLength.Short).Show();
                    }
                }
            }
            // Every failure path returns null here, which makes DoSearch reset the search.
            return null;
        }

        /// <summary>
        /// Opens the order dialog only if no fragment tagged order_product is already added,
        /// passing the product, the selected order and the raw search text; the target fragment
        /// lets the dialog reach this one.
        /// </summary>
        private void OrderProduct(RetailOrderItem product, string searchValue)
        {
            var fragmentManager = Activity.SupportFragmentManager;
            var fragment = fragmentManager.FindFragmentByTag("order_product");
            if (fragment == null)
            {
                var addProductFragment = RetailOrderProductFragment.NewInstance(product, GetSelectedOrder(), searchValue);

                addProductFragment.SetTargetFragment(this, 0);
                addProductFragment.Show(fragmentManager, "order_product");
            }
        }
    }
}
