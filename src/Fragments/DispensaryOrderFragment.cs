/*
 * Lists dispensary orders in a spinner and lets the user search for a drug within the selected
 * order. OnCreateView binds the views, calls the base class, and starts GetDispensaryOrders, which
 * loads the orders, reverses them and builds the spinner adapter. _orders is the shared state: row
 * i of the spinner, GetSelectedOrder and UpdateSelectedOrder all rely on _orders[i] being the
 * order shown in that row. A search runs DoSearch, then GetDrug, then OrderDrug, which opens
 * DispensaryOrderDrugFragment with this fragment as its target. That dialog calls back
 * UpdateSelectedOrder after a successful change and ResetSearch when it closes.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Quanevel.Mobile.Android.Classes;
using Fragment = Android.Support.V4.App.Fragment;
using Newtonsoft.Json;

namespace Quanevel.Mobile.Android.Fragments
{
    public class DispensaryOrderFragment : BaseOrderFragment
    {
        /// <summary>
        /// Null until the first load succeeds; the order of its items must match the spinner rows.
        /// </summary>
        private List<DispensaryOrder> _orders;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            Activity.SetTitle(Resource.String.label_dispensary_order);
            View view = inflater.Inflate(Resource.Layout.fragment_dispensary_order, container, false);
            _spinner = view.FindViewById<Spinner>(Resource.Id.spinner);
            _stockPointName = view.FindViewById<TextView>(Resource.Id.stockPointName);
            _orderValue = view.FindViewById<TextView>(Resource.Id.orderValue);
            base.OnCreateView(view);
            // GetDispensaryOrders is async void and returns at its first await, so the view is
            // returned before the orders arrive.
            GetDispensaryOrders();

            return view;
        }
        protected async void GetDispensaryOrders()
        {
            var client = QuanevelHttpClient.Instance(Activity);
            try
            {
                var response = await client.GetAsync(client.ServerAddress + "DispensaryOrders").ConfigureAwait(true);
                if (response.IsSuccessStatusCode)
                {
                    var jsonResponse = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
                    _orders = JsonConvert.DeserializeObject<List<DispensaryOrder>>(jsonResponse);
                    // Reverses the server's order; if the server sends A, B, C, the spinner lists
                    // C, B, A.
                    _orders.Reverse();
                    CreateSpinnerAdapter();
                    // With 0 or 1 orders there is nothing to choose, so the spinner is disabled;
                    // with none it shows only the placeholder row.
                    if (_orders.Count < 2)
                    {
                        _spinner.Enabled = false;
                    }
                    else
                    {
                        // Opens the dropdown at once so the user picks an order before searching.
                        _spinner.PerformClick();
                    }
                }
                else
                {
                    Toast.MakeText(Activity, "Failed to retrieve dispensary orders", ToastLength.Short).Show();
                }
            }
            catch (Exception e)
            {
                // Connection failures and timeouts get their own message; any other exception
                // shows its message, and the spinner stays without an adapter.
                if (e is TaskCanceledException || e is HttpRequestException)
                {
                    Toast.MakeText(Activity, "Unable to connect to server", ToastLength.Short).Show();
                }
                else
                {
                    Toast.MakeText(Activity, e.Message, ToastLength.Short).Show();
                }
            }
        }
        /// <summary>
        /// Builds one row per order, or a single placeholder row when the list is empty. Each row's
        /// keys must match the key array passed to the adapter.
        /// </summary>
        protected void CreateSpinnerAdapter()
        {
            var items = new JavaList<IDictionary<String, Object>>();
            if (_orders.Count > 0)
            {
                for (int i = 0; i < _orders.Count; i++)
                {
                    var order = _orders[i];
                    var orderTags = "";
                    // Only the exact status "New Credit" gets the CREDIT tag; every other row has
                    // an empty tag.
                    if (order.Status == "New Credit")
                    {
                        orderTags += "CREDIT ";
                    }
                    items.Add(new JavaDictionary<String, Object>
                    {
                        { "Order Title", order.Supplier + Environment.NewLine + order.Name },
                        { "Created:", order.CreationDate },
                        { "Items:", order.Count },
                        { "Tags", orderTags }
                    });
                }
            }
            else
            {
                //No orders exist, put a message in the spinner and disable search text box
                _search.Enabled = false;
                // This row has no order behind it: _orders stays empty, which is why
                // spinner_ItemSelectedEvent and DoSearch check the count.
                items.Add(new JavaDictionary<String, Object>
                    {
                        { "Order Title", "There are no New or Credit New orders to edit, please create one." },
                        { "Created:", "" },
                        { "Items:", "" },
                        { "Tags", "EMPTY" }
                    });
            }

            // The key array and the id array are paired by position, so "Created:" fills
            // Resource.Id.created.
            var adapter = new QuanevelMobileAdapter(
                Activity,
                items,
                Resource.Layout.listview_spinner_order_item,
                new string[] { "Order Title", "Created:", "Items:", "Tags" },
                new int[] { Resource.Id.orderTitle, Resource.Id.created, Resource.Id.itemCount, Resource.Id.orderItemFlags }
            );
            _spinner.Adapter = adapter;
            // Removed before it is added, so a rebuild leaves one handler, and one selection runs
            // spinner_ItemSelectedEvent once.
            _spinner.ItemSelected -= spinner_ItemSelectedEvent;
            _spinner.ItemSelected += spinner_ItemSelectedEvent;
        }
        protected override string GetSearchHint()
        {
            return GetString(Resource.String.search_hint);
        }
        protected DispensaryOrder GetSelectedOrder()
        {
            // Valid only when at least one order exists; with the placeholder row, position 0 is
            // out of range for the empty list.
            return _orders[_spinner.SelectedItemPosition];
        }
        protected void spinner_ItemSelectedEvent(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            // Skips the placeholder row, whose position 0 has no matching order.
            if (_orders.Count > e.Position)
            {
                // Cost is divided by 100 before being formatted as currency in the thread's
                // current culture.
                _orderValue.Text = String.Format("{0:C}", (_orders[e.Position].Cost / 100));
                _stockPointName.Text = _orders[e.Position].StockPointName;
            }
        }
        /// <summary>
        /// Called by the dialog after a successful PUT, with drug.OrderQuantity still holding the
        /// old quantity.
        /// </summary>
        public void UpdateSelectedOrder(DispensaryOrderItem drug, string newQuantity, DispensaryOrder newOrder)
        {
            // For an item going from 2 to 5 this reads "From 2P to 5P".
            _lastUpdateText.Text = String.Format("Last update: {0} {1} From {2}P to {3}P in order {4}", drug.Pharmacode, drug.Name, drug.OrderQuantity, newQuantity, newOrder.Name);
            _orderValue.Text = String.Format("{0:C}", (newOrder.Cost / 100));

            // A quantity going up from 0 adds a line to the order and one going to 0 removes it,
            // so the item count in the spinner row changes; the adapter is rebuilt and the old
            // selection is restored. Otherwise only the stored order is replaced.
            if (newOrder.Count != _orders[_spinner.SelectedItemPosition].Count)
            {
                _orders[_spinner.SelectedItemPosition] = newOrder;
                // The position is saved before CreateSpinnerAdapter sets a new adapter, then
                // restored so the same order stays selected.
                var currentSelection = _spinner.SelectedItemPosition;
                CreateSpinnerAdapter();
                _spinner.SetSelection(currentSelection);
            }
            else
            {
                _orders[_spinner.SelectedItemPosition] = newOrder;
            }
        }

        /// <summary>
        /// Async void, so callers are not told when the lookup ends; the disabled search box keeps
        /// a second search from starting meanwhile.
        /// </summary>
        protected override async void DoSearch(string query)
        {
            // Stops a search against the placeholder row, which has no order, or before the
            // orders have loaded, or after they failed to.
            if (_orders == null || _orders.Count == 0)
            {
                Toast.MakeText(Activity, "Please select a valid order and try again", ToastLength.Short).Show();
                return;
            }
            if (_search.Enabled)
            {
                _search.Enabled = false; // disable search to stop duplicate finds whilst processing
                // GetDrug returns null on every failure, after it has shown its own message.
                var drug = await GetDrug(query);
                if (drug != null)
                {
                    // The search stays disabled while the dialog is open; the dialog's OnDismiss
                    // calls ResetSearch.
                    OrderDrug(drug);
                }
                else
                {
                    ResetSearch();
                }
            }
        }
        /// <summary>
        /// Looks up a drug in the selected order and returns it, or null after showing a message on
        /// any failure.
        /// </summary>
        private async Task<DispensaryOrderItem> GetDrug(string searchValue)
        {
            var client = QuanevelHttpClient.Instance(Activity);
            try
            {
                // Awaited, so the UI thread stays free while the server answers. The search text
                // is encoded for the query string.
                var response = await client.GetAsync(client.ServerAddress + $"DispensaryOrderItem?searchValue={Uri.EscapeDataString(searchValue)}&orderId={GetSelectedOrder().Id}");
                // The body is read before the status check so both branches can use it.
                var result = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<DispensaryOrderItem>(result);
                }
                else
                {
                    var error = JsonConvert.DeserializeObject<ErrorResponse>(result);
                    // If the body has no usable error message, a generic text is shown instead.
                    Toast.MakeText(Activity, error?.ErrorMessage ?? "Search failed", ToastLength.Short).Show();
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
                    // PostClientExceptionAsync returns whether the report was sent, which picks
                    // between the two messages.
                    if (await client.PostClientExceptionAsync(ex))
                    {
                        Toast.MakeText(Activity, "Error reading medicine - error details sent to Quanevel Mobile Server", ToastLength.Short).Show();
                    }
                    else
                    {
                        Toast.MakeText(Activity, "Error reading medicine - " + ex.Message, ToastLength.Short).Show();
                    }
                }
            }
            return null;
        }
        private void OrderDrug(DispensaryOrderItem drug)
        {
            var manager = Activity.SupportFragmentManager;

            // The tag check keeps a second dialog from opening while one is already shown.
            if (manager.FindFragmentByTag("order_drug") == null)
            {
                var orderDrugFragment = DispensaryOrderDrugFragment.NewInstance(drug, GetSelectedOrder());
                // Setting the target lets the dialog cast TargetFragment back to this fragment for
                // its callbacks.
                orderDrugFragment.SetTargetFragment(this, 0);

                orderDrugFragment.Show(manager, "order_drug");
            }
        }
    }
}
