/*
 * Screen for editing retail label jobs: it loads the jobs from the server into a spinner, and each
 * search looks up a product in the selected job and opens an edit dialog for it.
 * UpdateSelectedLabelJob takes a changed job, stores it at the selected position and rebuilds the
 * spinner rows when its label count changed. _labelJobs and the spinner positions index the same
 * list whenever jobs exist, so the adapter must be rebuilt whenever a shown value changes.
 * Searching relies on _search, _lastUpdateText and ResetSearch from BaseSearchFragment.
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
    public class RetailEditLabelJobFragment : BaseSearchFragment
    {
        /// <summary>
        /// Null until the load succeeds and then reversed from the server's order; spinner position
        /// i shows element i, except for the single placeholder row used when the list is empty.
        /// </summary>
        private List<LabelJob> _labelJobs;
        public Spinner _spinner;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            Activity.SetTitle(Resource.String.title_retail_edit_labeljob);
            // Inflate the layout for this fragment
            View rootView = inflater.Inflate(Resource.Layout.fragment_retail_edit_labeljob, container, false);

            // The spinner must be found before GetRetailLabelJobs starts, since its completion
            // fills the spinner and enables or disables it.
            _spinner = rootView.FindViewById<Spinner>(Resource.Id.oddity_spinner);
            // The base overload wires up the shared search views before the label jobs load, since
            // an empty list disables the search box.
            OnCreateView(rootView);
            GetRetailLabelJobs();
            return rootView;
        }

        /// <summary>
        /// Async void so it can be fired from OnCreateView; timeouts and connection failures get
        /// their own message and other exceptions show theirs, and _labelJobs stays null until the
        /// response arrives.
        /// </summary>
        protected async void GetRetailLabelJobs()
        {
            var httpClient = QuanevelHttpClient.Instance(Activity);

            try
            {
                // ConfigureAwait(true) keeps the continuation on the UI thread, which the spinner
                // and toast calls below need.
                var response = await httpClient.GetAsync(httpClient.ServerAddress + "LabelJobs").ConfigureAwait(true);
                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
                    _labelJobs = JsonConvert.DeserializeObject<List<LabelJob>>(result);

                    // Reverse works in place, so the spinner lists the jobs last-to-first compared
                    // with the server's reply.
                    _labelJobs.Reverse();
                    CreateSpinnerAdapter();

                    // With two or more jobs the dropdown opens at once so the user picks one; with
                    // one job or only the placeholder there is no choice, so the spinner is
                    // disabled.
                    if (_labelJobs.Count >= 2)
                    {
                        _spinner.PerformClick();
                    }
                    else
                    {
                        _spinner.Enabled = false;
                    }
                }
                else
                {
                    // A non-success status leaves _labelJobs null, so DoSearch keeps refusing
                    // searches.
                    Toast.MakeText(Activity, "Failed to retrieve label jobs", ToastLength.Short).Show();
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
        /// Builds one row per job from the current _labelJobs, or a single placeholder row when it
        /// is empty, and replaces the spinner's adapter; _labelJobs must not be null. Keys map in
        /// order to the row's view ids, so "Label Job" fills titleone and "Tags" fills tags.
        /// </summary>
        protected void CreateSpinnerAdapter()
        {
            var items = new JavaList<IDictionary<string, object>>();

            if (_labelJobs.Count > 0)
            {
                for (var i = 0; i < _labelJobs.Count; i++)
                {
                    var labelJob = _labelJobs[i];

                    var type = "";
                    var tags = "";

                    // Shelf jobs get the Shelf type and a SHELF tag with a trailing space; all
                    // others are Product with no tag.
                    if (labelJob.Shelf)
                    {
                        type = "Shelf";
                        tags += "SHELF ";
                    }
                    else
                        type = "Product";


                    items.Add(
                        new JavaDictionary<string, object>()
                        {
                            { "Label Job", labelJob.JobName },
                            { "Type:", type },
                            { "Items:", labelJob.LabelCount },
                            { "Tags", tags }
                        });
                }
            }
            else
            {
                // An empty list turns searching off, and the row marked EMPTY fills the only
                // spinner position.
                _search.Enabled = false;

                items.Add(
                        new JavaDictionary<string, object>()
                        {
                            { "Label Job", "There are no label jobs to edit, please create one." },
                            { "Type:", "" },
                            { "Items:", "" },
                            { "Tags", "EMPTY" }
                        });
            }

            var adapter = new QuanevelMobileAdapter(Activity,
                                               items,
                                               Resource.Layout.simple_spinner_item,
                                               new[] { "Label Job", "Type:", "Items:", "Tags" },
                                               new[] { Resource.Id.titleone, Resource.Id.titletwo, Resource.Id.data, Resource.Id.tags });

            _spinner.Adapter = adapter;
        }
        protected override string GetSearchHint()
        {
            return GetString(Resource.String.search_hint_with_pharmacode);
        }
        /// <summary>
        /// Valid only when _labelJobs has items, since position 0 of an empty list has no element;
        /// DoSearch checks the list first.
        /// </summary>
        protected LabelJob GetSelectedLabelJob()
        {
            return _labelJobs[_spinner.SelectedItemPosition];
        }

        /// <summary>
        /// Shows the last change, then stores newLabelJob at the selected position. Example: a
        /// label count going from 4 to 5 differs, so the rows are rebuilt to show 5 and the saved
        /// position is reselected; an equal count only replaces the element.
        /// </summary>
        public void UpdateSelectedLabelJob(string productIdentifier, LabelJobItem product, string newQuantity, LabelJob newLabelJob)
        {
            _lastUpdateText.Text = $"Last update: {productIdentifier} {product.Description} From {product.LabelQuantity} to {newQuantity} in label job {newLabelJob.JobName}";

            // a product added to or removed from the label job changes its label count
            if (newLabelJob.LabelCount != _labelJobs[_spinner.SelectedItemPosition].LabelCount)
            {
                _labelJobs[_spinner.SelectedItemPosition] = newLabelJob;

                // The position is read before the rebuild so the same job stays selected after the
                // adapter is replaced.
                var position = _spinner.SelectedItemPosition;
                CreateSpinnerAdapter();
                _spinner.SetSelection(position);
            }
            else
            {
                _labelJobs[_spinner.SelectedItemPosition] = newLabelJob;
            }
        }

        /// <summary>
        /// Searching is disabled before the lookup so repeated scans can't open a second dialog;
        /// every path that does not open the dialog calls ResetSearch. Without loaded label jobs
        /// there is nothing to search.
        /// </summary>
        protected override async void DoSearch(string query)
        {
            // Null means the load has not finished or has failed; zero means the server returned
            // no jobs.
            if (_labelJobs == null || _labelJobs.Count == 0)
            {
                Toast.MakeText(Activity, "Please select a valid label job and try again", ToastLength.Short).Show();
            }
            else
            {
                // While a lookup or its dialog is pending _search is disabled, so a further query
                // is dropped without a message.
                if (_search.Enabled)
                {
                    _search.Enabled = false;
                    var labelJobProduct = await GetProduct(query);

                    if (labelJobProduct != null)
                    {
                        var selectedLabelJob = GetSelectedLabelJob();
                        var refusalMessage = CanAddProductToLabelJob(labelJobProduct, selectedLabelJob);

                        if (String.IsNullOrEmpty(refusalMessage))
                        {
                            EditProductLabel(labelJobProduct, query);
                        }
                        else
                        {
                            Toast.MakeText(Activity, refusalMessage, ToastLength.Short).Show();
                            ResetSearch();
                        }
                    }
                    else
                        ResetSearch();
                }
            }
        }

        /// <summary>
        /// Returns an empty string when the product may be added. A shelf job needs a nonzero
        /// ShelfLabelTypeId and any other job a nonzero PriceLabelTypeId; for example, a shelf job
        /// and a ShelfLabelTypeId of 0 give the shelf-type message.
        /// </summary>
        protected string CanAddProductToLabelJob(LabelJobItem product, LabelJob labelJob)
        {
            var message = String.Empty;

            if (labelJob.Shelf)
            {
                if (product.ShelfLabelTypeId == 0)
                {
                    message = $"{product.Description} does not have a Shelf label type set";
                }
            }
            else
            {
                if (product.PriceLabelTypeId == 0)
                {
                    message = $"{product.Description} does not have a Price label type set";
                }
            }

            return message;
        }

        /// <summary>
        /// Awaits the request and body, leaving the UI thread free; returns null on any failure
        /// after showing a toast.
        /// </summary>
        private async Task<LabelJobItem> GetProduct(string searchValue)
        {
            var httpClient = QuanevelHttpClient.Instance(Activity);

            try
            {
                // The search value is encoded for the query string.
                var response = await httpClient.GetAsync(httpClient.ServerAddress + $"LabelJobItem?searchValue={Uri.EscapeDataString(searchValue)}&jobId={GetSelectedLabelJob().Id}");
                // The body is read before the status check so an error reply can be parsed for its
                // message.
                var result = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<LabelJobItem>(result);
                }
                else
                {
                    // An empty body or one lacking ErrorMessage falls back to "Search failed"; a
                    // body that is not JSON throws and is handled below.
                    var errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(result);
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
                    // Unexpected exceptions are reported to the server with their full text, encoded
                    // in the query string, before the user is told.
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
            // Every failure path reaches this null, which is how DoSearch knows to reset the
            // search.
            return null;
        }

        /// <summary>
        /// Opens the edit dialog only when no fragment tagged label_job_product is already added,
        /// passing the product, the selected job and the raw search text; the target fragment lets
        /// the dialog reach this one.
        /// </summary>
        private void EditProductLabel(LabelJobItem product, string searchValue)
        {
            var fragmentManager = Activity.SupportFragmentManager;
            var fragment = fragmentManager.FindFragmentByTag("label_job_product");
            if (fragment == null)
            {
                var addProductFragment = RetailEditLabelJobProductFragment.NewInstance(product, GetSelectedLabelJob(), searchValue);

                addProductFragment.SetTargetFragment(this, 0);
                addProductFragment.Show(fragmentManager, "label_job_product");
            }
        }
    }
}
