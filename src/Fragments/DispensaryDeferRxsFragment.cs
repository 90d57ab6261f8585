/*
 * Runs a scan-and-defer screen. Each submitted search value is sent as a PUT to the server's
 * DeferScripts endpoint. The JSON reply is either logged with a success tone or, when everything
 * was already deferred, met with a prompt tone and an undo dialog. A lambda on the search view's
 * submit event drives the flow and shares two dictionaries captured in OnCreateView: one holds
 * when each value was last accepted, to drop repeats within three seconds, and one holds the
 * earlier statuses of deferred scripts, handed to the undo dialog. A separate button toggles a
 * suffix on the typed text.
 */
namespace Quanevel.Mobile.Android.Fragments
{
    using global::Android.Media;
    using global::Android.OS;
    using global::Android.Support.V4.App;
    using global::Android.Views;
    using global::Android.Widget;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Quanevel.Mobile.Android.Classes;
    using static global::Android.Views.View;


    /// <summary>
    /// Inherits _search, _lastUpdateText, _cameraSwitch, ResetSearch and the OnCreateView(View)
    /// overload used at the end of OnCreateView.
    /// </summary>
    public class DispensaryDeferRxsFragment : BaseSearchFragment
    {
        private TextView _deferredScriptsLogHeader;
        private TextView _deferredScriptsLog;
        /// <summary>
        /// Created in OnCreateView and used for the short feedback beeps after each reply.
        /// </summary>
        private ToneGenerator _toneGenerator;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            Activity.SetTitle(Resource.String.defer_rxs);
            var view = inflater.Inflate(Resource.Layout.dispensary_defer_rx, container, false);

            _deferredScriptsLogHeader = view.FindViewById<TextView>(Resource.Id.deferredScriptsLogHeader);
            _deferredScriptsLog = view.FindViewById<TextView>(Resource.Id.deferredScriptsLog);
            // Volume 100 is the top of ToneGenerator's 0 to 100 range, and tones play on the music
            // stream.
            _toneGenerator = new ToneGenerator(global::Android.Media.Stream.Music, 100);

            // successTone marks a logged deferral; promptTone marks an already-deferred result
            // that opens the undo dialog.
            var successTone = Tone.CdmaCallSignalIsdnNormal;
            var promptTone = Tone.CdmaLowL;

            var recentlyEnteredSearchValues = new Dictionary<string, DateTime>(); // we don't really expect to get very big lists of search values so no need to clean this up
            // Maps script number to the status the script had before deferral; entries build up
            // over this view's life, and a later deferral of the same script overwrites the
            // earlier entry.
            var previousClaimItemStatuses = new Dictionary<string, string>(); // for undeferring

            _search = view.FindViewById<SearchView>(Resource.Id.deferrxsSearchView);            
            _search.SetQueryHint(GetSearchHint());
            _search.QueryTextSubmit += async (e, t) =>
            {
                try
                {
                    var searchQuery = _search.Query;
                    
                    // Keyed by the exact query text; a value not in the map yields
                    // DateTime.MinValue, so its first submit always passes the time check.
                    // Example: a value accepted at time t and submitted again at t+2s is dropped,
                    // while at t+4s it is sent again.
                    recentlyEnteredSearchValues.TryGetValue(searchQuery, out var value);

                    // Enabled is cleared during a request, so a second submit while one is in
                    // flight is ignored; the request in flight resets the search when it ends.
                    if (_search.Enabled && DateTime.Now > value.AddSeconds(3))
                    {
                        // Re-enabling happens in ResetSearch, which every outcome below reaches;
                        // the undo dialog calls it when it closes.
                        _search.Enabled = false;
                        // Awaiting here keeps the UI thread free while the PUT runs.
                        var response = await DoUpdate(searchQuery);

                        if (response.IsSuccessStatusCode)
                        {
                            // ConfigureAwait(true) resumes on the UI thread, which the tones,
                            // toasts and view updates below need.
                            var deferRxResponse = JsonConvert.DeserializeObject<DeferRxResponse>(await response.Content.ReadAsStringAsync().ConfigureAwait(true));
                                                        
                            // An empty or null body deserializes to null; the value is then not
                            // recorded, so an immediate repeat is not held back.
                            if (deferRxResponse != null)
                            {
                                // it's ok to record the search value, because we are either deferring or undeferring
                                recentlyEnteredSearchValues[searchQuery] = DateTime.Now;

                                // the view model indicates that the whole script has already been deferred
                                if (deferRxResponse.AlreadyFullyDeferred())
                                {
                                    _toneGenerator.StartTone(promptTone, 100);
                                    // ResetSearch is not called on this path, so the search stays
                                    // disabled while the dialog is open.
                                    PromptUndeferScripts(searchQuery, deferRxResponse, previousClaimItemStatuses);
                                }
                                else
                                {
                                    // Cache the previous statuses so we can undefer
                                    foreach (ClaimItem claimItem in deferRxResponse.ClaimItems)
                                    {
                                        // Only items this call deferred are cached, so entries for
                                        // items it left alone keep their earlier values.
                                        if (claimItem.WasDeferred())
                                        {
                                            previousClaimItemStatuses[claimItem.ScriptNumber] = claimItem.PreviousStatus;
                                        }
                                    }

                                    _toneGenerator.StartTone(successTone, 100);
                                    // The response model builds the log line from the query.
                                    var logEntry = deferRxResponse.CreateDeferRxString(searchQuery);
                                    UpdateLog(logEntry);
                                    ResetSearch();
                                }
                            }
                            else
                            {
                                ResetSearch();
                            }
                        }
                        else
                        {
                            if (response != null)
                            {
                                // If the error body deserializes to null, the message part is
                                // empty, e.g. "NotFound: ".
                                var errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(await response.Content.ReadAsStringAsync());
                                Toast.MakeText(Activity, response.StatusCode + ": " + errorResponse?.ErrorMessage, ToastLength.Short).Show();
                            }
                            ResetSearch();
                        }
                    }
                    else if (_search.Enabled)
                    {
                        // A repeat within three seconds sends no request, but ResetSearch still
                        // runs; when a request is in flight (Enabled false) nothing happens at
                        // all.
                        ResetSearch();
                    }

                }
                catch (Exception ex)
                {
                    // HttpClient reports timeouts as TaskCanceledException, so a timeout and a
                    // network failure both give the connection toast; any other error is shown and
                    // also posted to the server.
                    if (ex is TaskCanceledException || ex is HttpRequestException)
                    {
                        Toast.MakeText(Activity, "Unable to connect to server", ToastLength.Short).Show();
                    }
                    else
                    {
                        Toast.MakeText(Activity, ex.Message, ToastLength.Short).Show();
                        var quanevelHttpClient = QuanevelHttpClient.Instance(Activity);
                        await quanevelHttpClient.PostClientExceptionAsync(ex);
                    }
                    ResetSearch();
                }
            };
            // The SearchView's inner text box has no app resource id, so its framework id is
            // looked up by name to reach the EditText directly.
            int searchEditTextId = _search.Context.Resources.GetIdentifier("android:id/search_src_text", null, null);
            var searchEditText = _search.FindViewById<EditText>(searchEditTextId);
            var uzDoseCodeButton = view.FindViewById<Button>(Resource.Id.deferrxsUzDoseButton);
            uzDoseCodeButton.Click += (e, t) =>
            {
                // If the suffix appears anywhere, every occurrence is removed; otherwise it is
                // appended, but only to non-empty text. Example: with a suffix X, "123" becomes
                // "123X", and pressing again gives "123".
                if(searchEditText.Text.Contains(StringHelper.ScriptSuffixIdentifier))
                {
                    searchEditText.Text = searchEditText.Text.Replace(StringHelper.ScriptSuffixIdentifier, string.Empty);
                    // Puts the cursor after the last character so typing carries on at the end.
                    searchEditText.SetSelection(searchEditText.Text.Length);
                }
                else if(!String.IsNullOrEmpty(searchEditText.Text))
                {
                    searchEditText.Text = searchEditText.Text + StringHelper.ScriptSuffixIdentifier;
                    searchEditText.SetSelection(searchEditText.Text.Length);
                }
            };


            // Hands the inflated view to the inherited overload and returns its result.
            return OnCreateView(view);
        }

        protected override string GetSearchHint()
        {
            return GetString(Resource.String.enter_nhi);
        }

        async Task<HttpResponseMessage> DoUpdate(string searchValue)
        {
            var quanevelHttpClient = QuanevelHttpClient.Instance(Activity);
            // Uri.EscapeDataString keeps characters such as & or spaces from breaking the query
            // string; e.g. "a b" is sent as a%20b.
            return await quanevelHttpClient.PutAsync($"{quanevelHttpClient.ServerAddress}DeferScripts?searchValue={Uri.EscapeDataString(searchValue)}");
        }

        public void UpdateLog(string logEntry)
        {
            // The newest entry goes first, with a blank line between it and older entries.
            _lastUpdateText.Text = "Last update: " + logEntry;
            _deferredScriptsLog.Text = _deferredScriptsLog.Text.Insert(0, logEntry + Environment.NewLine + Environment.NewLine);
        }

        public override void DoToggleCamera()
        {
            base.DoToggleCamera();

            // Invisible rather than Gone keeps the log's space in the layout while the camera is
            // shown.
            if (_cameraSwitch.Checked)
            {
                _deferredScriptsLog.Visibility = ViewStates.Invisible;
            }
            else
            {
                _deferredScriptsLog.Visibility = ViewStates.Visible;
            }
        }

        void PromptUndeferScripts(string searchQuery, DeferRxResponse deferRxResponse, Dictionary<string, string> previousClaimItemStatuses)
        {
            var fragmentManager = Activity.SupportFragmentManager;
            // The tag check stops a second undo dialog from opening while one is already showing.
            Fragment previousFragment = fragmentManager.FindFragmentByTag("undefer_scripts");
            if (previousFragment == null)
            {
                var fragment = UndeferRxsDialogFragment.NewInstance(searchQuery, deferRxResponse, previousClaimItemStatuses);
                // Setting this fragment as target lets the dialog reach back to it.
                fragment.SetTargetFragment(this, 0);
                fragment.Show(fragmentManager, "undefer_scripts");
            }
        }
    }
}
