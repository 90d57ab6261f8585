/*
 * Runs a stocktake screen: a submitted barcode is looked up with a GET to the server's Drug
 * endpoint for the selected stock point, and a found drug opens a stocktake dialog for it.
 * DoSearch disables the search before the request and resets it only when no drug comes back,
 * while GetDrug turns every failure into a toast and a null result.
 */
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Quanevel.Mobile.Android.Classes;

namespace Quanevel.Mobile.Android.Fragments
{
    /// <summary>
    /// Most screen setup comes from BaseStocktakeFragment; this class supplies the title, hint,
    /// stock point type and the lookup.
    /// </summary>
    public class DispensaryStocktakeFragment : BaseStocktakeFragment
    {
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            Activity.SetTitle(Resource.String.stocktake);
            return base.OnCreateView(inflater, container, savedInstanceState);
        }

        /// <summary>
        /// A submit while a lookup is in flight is ignored, because Enabled stays false until
        /// ResetSearch runs.
        /// </summary>
        protected override async void DoSearch(string query)
        {
            if (_search.Enabled)
            {
                _search.Enabled = false;
                Drug drug = await GetDrug(query);

                if (drug != null)
                {
                    // The search is left disabled here as the dialog opens; this method resets it
                    // only on the null path below.
                    StocktakeDrug(drug);
                }
                else
                {
                    ResetSearch();
                }
            }
        }

        protected override string GetStockPointType()
        {
            return GetString(Resource.String.stock_point_type_selection);
        }

        protected override string GetSearchHint()
        {
            return GetString(Resource.String.enter_barcode);
        }

        /// <summary>
        /// Awaits the request, so the UI thread stays free and a connection failure arrives as
        /// itself. It returns null on any failure, after a toast.
        /// </summary>
        async Task<Drug> GetDrug(string searchValue)
        {
            var quanevelHttpClient = QuanevelHttpClient.Instance(Activity);

            try
            {
                // The escaped search value and the selected stock point's Id both go into the
                // query, so the lookup is tied to that stock point.
                var response = await quanevelHttpClient.GetAsync($"{quanevelHttpClient.ServerAddress}Drug?searchValue={Uri.EscapeDataString(searchValue)}&stockPointId={GetSelectedStockPoint().Id}");

                // The body is read before the status check, so the drug JSON and the error JSON
                // come from the same string.
                var data = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    // An empty body deserializes to null, which DoSearch treats like a failed
                    // lookup.
                    return JsonConvert.DeserializeObject<Drug>(data);
                }
                else
                {
                    var errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(data);
                    // Falls back to a fixed message when the error body gives none.
                    Toast.MakeText(Activity, errorResponse?.ErrorMessage ?? "Search failed", ToastLength.Short).Show();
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
                    // A report that can't be sent gives false rather than throwing.
                    if (await quanevelHttpClient.PostClientExceptionAsync(ex))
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

        void StocktakeDrug(Drug drug)
        {
            var fragmentManager = Activity.SupportFragmentManager;
            // The tag check allows one stocktake dialog at a time; an existing one blocks a new
            // one.
            Fragment previousFragment = fragmentManager.FindFragmentByTag("stocktake_drug");
            if (previousFragment == null)
            {
                var fragment = DispensaryStocktakeDrugFragment.NewInstance(drug, GetSelectedStockPoint());
                fragment.SetTargetFragment(this, 0);
                fragment.Show(fragmentManager, "stocktake_drug");
            }
        }
    }
}
