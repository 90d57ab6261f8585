/*
 * Loads the stock points of one type from the server and shows their names in a spinner above the
 * inherited search and camera controls. OnCreateView inflates the layout, binds the spinner, runs
 * the base binding and then starts the load without waiting for it. The names are added in list
 * order, so a spinner position maps straight back to the matching StockPoint.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using Quanevel.Mobile.Android.Classes;

namespace Quanevel.Mobile.Android.Fragments;

public class BaseStocktakeFragment : BaseSearchFragment
{
    /// <summary>
    /// Set only after a successful load and null before it, so GetSelectedStockPoint needs the load
    /// finished.
    /// </summary>
    private List<StockPoint> _stockPoints;
    public Spinner _spinner;

    public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
    {
        var view = inflater.Inflate(Resource.Layout.BaseStocktake, container, false);

        _spinner = view.FindViewById<Spinner>(Resource.Id.stockPoints);

        view = OnCreateView(view);
        GetStockPoints();
        return view;
    }

    /// <summary>
    /// Because this is async void, callers can't await it; its errors are caught here and shown as
    /// toasts.
    /// </summary>
    protected async void GetStockPoints()
    {
        var httpClient = QuanevelHttpClient.Instance(Activity);
        try
        {
            // The type comes from GetStockPointType, which is "0" unless a subclass overrides it.
            var response = await httpClient.GetAsync($"{httpClient.ServerAddress}StockPoints?stockPointType={GetStockPointType()}");

            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                _stockPoints = JsonConvert.DeserializeObject<List<StockPoint>>(content);
                List<string> stockPointNames = new List<string>();
                foreach (var stockPoint in _stockPoints)
                {
                    stockPointNames.Add(stockPoint.Name);
                }
                ArrayAdapter<string> adapter = new ArrayAdapter<string>(Activity, global::Android.Resource.Layout.SimpleListItem1, stockPointNames);
                _spinner.Adapter = adapter;
                // With zero or one stock point the spinner is disabled; with two or more its
                // dropdown opens so the user picks one.
                if (_stockPoints.Count < 2)
                {
                    _spinner.Enabled = false;
                    return;
                }
                _spinner.PerformClick();
                return;
            }
            Toast.MakeText(Activity, "Failed to retrieve stock points", ToastLength.Long).Show();
        }
        catch (Exception ex)
        {
            // Connection failures get their own message; any other exception shows its message.
            if (ex is TaskCanceledException || ex is HttpRequestException)
            {
                Toast.MakeText(Activity, "Unable to connect to server", ToastLength.Long).Show();
            }
            else
            {
                Toast.MakeText(Activity, ex.Message, ToastLength.Long).Show();
            }
        }
    }

    protected StockPoint GetSelectedStockPoint()
    {
        // Uses the spinner position as the list index, which is valid because the adapter's names
        // follow _stockPoints order.
        return _stockPoints[_spinner.SelectedItemPosition];
    }

    protected virtual string GetStockPointType()
    {
        return "0";
    }
}
