/*
 * Asks whether scripts already marked 'Defer' should be undeferred and, on confirmation, sends
 * their script numbers to the server. NewInstance stores the search query, the defer response and
 * the previous script statuses as JSON strings in the arguments bundle, and OnCreate reads them
 * back from that bundle. The undefer button sends the request, passes the resulting log text to
 * the target fragment and dismisses the dialog. The target must be a DispensaryDeferRxsFragment,
 * and its search is reset on every dismissal.
 */
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Quanevel.Mobile.Android.Classes;

namespace Quanevel.Mobile.Android.Fragments;

public class UndeferRxsDialogFragment : DialogFragment
{
    private string _searchQuery;
    private DeferRxResponse _deferRxResponse;
    /// <summary>
    /// Keyed by script number; a found value is appended after ';' to that script's entry in the
    /// request.
    /// </summary>
    private Dictionary<string, string> _previousClaimItemStatuses;
    TextView _dialogText;

    public static UndeferRxsDialogFragment NewInstance(string searchQuery, DeferRxResponse deferRxResponse, Dictionary<string, string> previousClaimItemStatuses)
    {
        Bundle bundle = new Bundle();
        bundle.PutString("searchQuery", JsonConvert.SerializeObject(searchQuery));
        bundle.PutString("deferRxResponse", JsonConvert.SerializeObject(deferRxResponse));
        bundle.PutString("previousClaimItemStatuses", JsonConvert.SerializeObject(previousClaimItemStatuses));

        return new UndeferRxsDialogFragment
        {
            Arguments = bundle
        };
    }

    public override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        _searchQuery = JsonConvert.DeserializeObject<string>(Arguments.GetString("searchQuery"));
        _deferRxResponse = JsonConvert.DeserializeObject<DeferRxResponse>(Arguments.GetString("deferRxResponse"));
        _previousClaimItemStatuses = JsonConvert.DeserializeObject<Dictionary<string, string>>(Arguments.GetString("previousClaimItemStatuses"));
    }

    public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
    {
        View view = inflater.Inflate(Resource.Layout.UndeferRxsDialog, container, false);
        _dialogText = view.FindViewById<TextView>(Resource.Id.dialogText);
        string msg;
        // Exactly one claim item gets a message naming its script number; any other count gets the
        // general wording.
        if (_deferRxResponse.ClaimItems.Length == 1)
        {
            msg = $"{_deferRxResponse.ClaimItems[0].ScriptNumber} is already marked 'Defer'. Do you wish to undefer this script?";
        }
        else
        {
            msg = "All scripts associated with this barcode are already marked 'Defer'. Do you wish to undefer these scripts?";
        }
        _dialogText.Text = msg;
        view.FindViewById<Button>(Resource.Id.undeferButton).Click += async delegate
        {
            try
            {
                var response = await DoUpdate();
                if (response.IsSuccessStatusCode)
                {
                    var deferRxResponse = JsonConvert.DeserializeObject<DeferRxResponse>(await response.Content.ReadAsStringAsync());
                    // A body that deserializes to null leaves the log unchanged.
                    if (deferRxResponse != null)
                    {
                        string undeferrxString = deferRxResponse.CreateUndeferRxString(_searchQuery);
                        ((DispensaryDeferRxsFragment)TargetFragment).UpdateLog(undeferrxString);
                    }
                }
                else
                {
                    if (response != null)
                    {
                        // The error body is parsed as ErrorResponse; if that yields null, the
                        // toast shows only the status code and separator.
                        var errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(await response.Content.ReadAsStringAsync());
                        Toast.MakeText(Activity, response.StatusCode + ": " + errorResponse?.ErrorMessage, ToastLength.Long).Show();
                    }
                }
            }
            catch (Exception ex)
            {
                // Timeouts and request failures get a fixed message; any other exception is shown
                // and also posted to the server.
                if (ex is TaskCanceledException || ex is HttpRequestException)
                {
                    Toast.MakeText(Activity, "Unable to connect to server", ToastLength.Long).Show();
                }
                else
                {
                    Toast.MakeText(Activity, ex.Message, ToastLength.Long).Show();
                    var exClient = QuanevelHttpClient.Instance(Activity);
                    await exClient.PostClientExceptionAsync(ex);
                }
            }
            // Dismisses after success, error status or exception alike, and dismissing always
            // triggers OnDismiss.
            Dismiss();
        };
        view.FindViewById<Button>(Resource.Id.noUndeferButton).Click += delegate
        {
            Dismiss();
        };
        return view;
    }

    public override void OnDismiss(IDialogInterface dialog)
    {
        ((DispensaryDeferRxsFragment)TargetFragment).ResetSearch();
        // Runs after the target's search is reset, whether the scripts were undeferred or the user
        // declined.
        base.OnDismiss(dialog);
    }

    private async Task<HttpResponseMessage> DoUpdate()
    {
        var httpClient = QuanevelHttpClient.Instance(Activity);
        StringBuilder sb = new StringBuilder();
        // Only items for which WasDeferred or WasAlreadyDeferred is true are sent,
        // comma-separated. For example, items A and B, with A's previous status X, give A;X,B.
        foreach (var claimItem in _deferRxResponse.ClaimItems)
        {
            if (claimItem.WasDeferred() || claimItem.WasAlreadyDeferred())
            {
                if (sb.Length > 0)
                {
                    sb.Append(",");
                }

                sb.Append(claimItem.ScriptNumber);
                if (_previousClaimItemStatuses.ContainsKey(claimItem.ScriptNumber))
                {
                    sb.Append(";" + _previousClaimItemStatuses[claimItem.ScriptNumber]);
                }
            }
        }
        // The script list travels in the query string, and the PUT carries no body.
        return await httpClient.PutAsync($"{httpClient.ServerAddress}UndeferScripts?scriptNumbers={sb}", null);
    }
}
