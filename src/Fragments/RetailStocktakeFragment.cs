/*
 * Retail stocktake screen: the base stocktake fragment builds the view and supplies the selected
 * stock point, and this class looks up a scanned or typed product at that stock point and opens a
 * stocktake dialog for it. Search is disabled for the lookup and re-enabled through ResetSearch
 * when no product comes back.
 */
using System;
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
    public class RetailStocktakeFragment : BaseStocktakeFragment
    {
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            Activity.SetTitle(Resource.String.title_retail_stocktake);

            // The title is set first; layout and stock point selection come from the base.
            return base.OnCreateView(inflater, container, savedInstanceState);
        }

        protected override async void DoSearch(string query)
        {
            // A query that arrives while _search is disabled, during a lookup or while a dialog is
            // open, is dropped; unlike the order screens there is no loaded-list check.
            if (_search.Enabled)
            {
                _search.Enabled = false;

                var product = await GetProduct(query);

                if (product != null)
                {
                    StocktakeProduct(product, query);
                }
                else
                    ResetSearch();
            }
        }

        /// <summary>
        /// Overrides the base hook with the retail stock point type string.
        /// </summary>
        protected override string GetStockPointType()
        {
            return GetString(Resource.String.stockpoint_type_retail);
        }

        protected override string GetSearchHint()
        {
            return GetString(Resource.String.search_hint_with_pharmacode);
        }

        /// <summary>
        /// Awaited lookup that leaves the UI thread free; returns null after showing a toast
        /// whenever no product comes back.
        /// </summary>
        private async Task<Product> GetProduct(string searchValue)
        {
            var httpClient = QuanevelHttpClient.Instance(Activity);

            try
            {
                // The stock point comes from the base class selection, and the search value is
                // encoded for the query string.
                var response = await httpClient.GetAsync(httpClient.ServerAddress + $"Product?searchValue={Uri.EscapeDataString(searchValue)}&stockPointId={GetSelectedStockPoint().Id}");
                // The body is read before the status check so an error reply can supply its
                // message; an empty body falls back to "Search failed".
                var result = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<Product>(result);
                }
                else
                {
                    var errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(result);
                    Toast.MakeText(Activity, errorResponse?.ErrorMessage ?? "Search failed", ToastLength.Short).Show();
                }
            }
            catch (Exception ex)
            {
                // HttpClient reports timeouts as TaskCanceledException, so they share the
                // connection message; other errors are sent to the server and the toast says
                // whether that worked.
                if (ex is TaskCanceledException || ex is HttpRequestException)
                {
                    Toast.MakeText(Activity, "Unable to connect to server", ToastLength.Short).Show();
                }
                else
                {
                    if (await httpClient.PostClientExceptionAsync(ex))
                    {
                        Toast.MakeText(Activity, "Error reading product - error details sent to Quanevel Mobile Server", ToastLength.Short).Show();
                    }
                    else
                    {
                        Toast.MakeText(Activity, $"Error reading product - {ex.Message}", ToastLength.Short).Show();
                    }
                }
            }
            // Null tells DoSearch to re-enable searching.
            return null;
        }

        /// <summary>
        /// Opens the stocktake dialog only if no fragment tagged stocktake_product is already
        /// added, passing the product, the selected stock point and the raw search text; the target
        /// fragment lets the dialog reach this one.
        /// </summary>
        private void StocktakeProduct(Product product, string searchValue)
        {
            var fragmentManager = Activity.SupportFragmentManager;
            var fragment = fragmentManager.FindFragmentByTag("stocktake_product");
            if (fragment == null)
            {
                var addProductFragment = RetailStocktakeProductFragment.NewInstance(product, GetSelectedStockPoint(), searchValue);

                addProductFragment.SetTargetFragment(this, 0);
                addProductFragment.Show(fragmentManager, "stocktake_product");
            }
        }
    }
}
