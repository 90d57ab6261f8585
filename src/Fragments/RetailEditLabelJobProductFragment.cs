/*
 * Shows a dialog for one product in a label job, showing its codes, price, stock and dates and
 * letting the user set its label quantity. NewInstance stores the product, job and search value as
 * JSON strings in Arguments, and OnCreate reads them back before OnCreateView uses them. Saving
 * checks the quantity, PUTs it to the LabelJobs endpoint, passes the updated job to the target
 * fragment and dismisses the dialog. Closing the dialog in any way resets the target's search. The
 * target must be a RetailEditLabelJobFragment, since the save handler and OnDismiss both cast to
 * it.
 */
namespace Quanevel.Mobile.Android.Fragments
{
    using global::Android.Content;
    using global::Android.OS;
    using global::Android.Support.V4.App;
    using global::Android.Text;
    using global::Android.Views;
    using global::Android.Widget;
    using Newtonsoft.Json;
    using System;
    using System.Globalization;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using Quanevel.Mobile.Android.Activities;
    using Quanevel.Mobile.Android.Classes;

    public class RetailEditLabelJobProductFragment : DialogFragment
    {
        LabelJobItem _product;
        LabelJob _labelJob;

        TextView _nameText;
        TextView _pluCodeValueText;
        TextView _gxhIdText;
        TextView _gxhIdValueText;
        TextView _sellPriceValueText;
        TextView _stockOnOrderValueText;
        TextView _sohAllValueText;
        TextView _lastReceivedValueText;
        TextView _lastStocktakeValueText;
        TextView _lastSoldValueText;
        EditText _labelJobQuantityEdit;
        string _searchValue;

        public static RetailEditLabelJobProductFragment NewInstance(LabelJobItem product, LabelJob labelJob, string searchValue)
        {
            var bundle = new Bundle();
            // Keeping JSON in Arguments lets the fragment be rebuilt from the bundle alone, since
            // Android keeps Arguments when it recreates a fragment.
            bundle.PutString("product", JsonConvert.SerializeObject(product));
            bundle.PutString("labelJob", JsonConvert.SerializeObject(labelJob));
            bundle.PutString("searchValue", searchValue);

            return new RetailEditLabelJobProductFragment { Arguments = bundle };
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Runs before OnCreateView, which reads these fields.
            _product = JsonConvert.DeserializeObject<LabelJobItem>(Arguments.GetString("product"));
            _labelJob = JsonConvert.DeserializeObject<LabelJob>(Arguments.GetString("labelJob"));
            _searchValue = Arguments.GetString("searchValue");
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.retail_edit_label_job_product, container, false);

            _nameText = view.FindViewById<TextView>(Resource.Id.labelJobProductName);
            _pluCodeValueText = view.FindViewById<TextView>(Resource.Id.retailPluCodeValueText);
            _gxhIdValueText = view.FindViewById<TextView>(Resource.Id.retailGxhIdValueText);
            _gxhIdText = view.FindViewById<TextView>(Resource.Id.retailGxhIdText);
            _sellPriceValueText = view.FindViewById<TextView>(Resource.Id.retailSellPriceValueText);
            _stockOnOrderValueText = view.FindViewById<TextView>(Resource.Id.retailStockOnOrderValueText);
            _sohAllValueText = view.FindViewById<TextView>(Resource.Id.retailSohAllValueText);
            _lastReceivedValueText = view.FindViewById<TextView>(Resource.Id.retailLastReceivedValueText);
            _lastSoldValueText = view.FindViewById<TextView>(Resource.Id.retailLastSoldValueText);
            _lastStocktakeValueText = view.FindViewById<TextView>(Resource.Id.retailLastStocktakeValueText);
            _labelJobQuantityEdit = view.FindViewById<EditText>(Resource.Id.retailLabelJobQuantityEdit);

            // SetFilters replaces any filters the box already has with this one.
            _labelJobQuantityEdit.SetFilters(new IInputFilter[]
            {
                new DispensaryOrderInputFilter()
            });

            var saveButton = view.FindViewById<Button>(Resource.Id.labelJobProductSaveButton);
            saveButton.Click += async (sender, e) =>
            {
                // Text that fails to parse, such as an empty box, is refused before the range
                // checks, so DoUpdate's int.Parse only gets the digits that the filter lets through.
                if (!float.TryParse(_labelJobQuantityEdit.Text, out var quantity))
                {
                    Toast.MakeText(Activity, "Please enter a label quantity", ToastLength.Short).Show();
                }
                else if (quantity < 0)
                {
                    Toast.MakeText(Activity, "Cannot update negative label quantity", ToastLength.Short).Show();
                }
                else if (quantity >= 10000)
                {
                    Toast.MakeText(Activity, "Label quantity must be less than 10000", ToastLength.Short).Show();
                }
                else
                {
                    try
                    {
                        // This await has no ConfigureAwait, so it resumes on the UI thread despite
                        // DoUpdate's own ConfigureAwait(false).
                        var response = await DoUpdate();

                        if (response.IsSuccessStatusCode)
                        {
                            var updatedLabelJob = JsonConvert.DeserializeObject<LabelJob>(await response.Content.ReadAsStringAsync().ConfigureAwait(true));
                            Toast.MakeText(Activity, "Updated successfully", ToastLength.Short).Show();

                            ((RetailEditLabelJobFragment)TargetFragment).UpdateSelectedLabelJob
                            (
                                _product.PluCode > 0 ? _product.PluCode.ToString() : _searchValue,
                                _product,
                                _labelJobQuantityEdit.Text,
                                updatedLabelJob
                            );
                        }
                        else
                        {
                            if (response != null)
                            {
                                var errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(await response.Content.ReadAsStringAsync());
                                Toast.MakeText(Activity, response.StatusCode + ": " + errorResponse?.ErrorMessage, ToastLength.Short).Show();
                            }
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
                            var quanevelHttpClient = QuanevelHttpClient.Instance(Activity);
                            await quanevelHttpClient.PostClientExceptionAsync(ex);
                        }
                    }

                    // Reached after every request, successful or not, so the dialog closes either
                    // way; the validation toasts above leave it open.
                    Dismiss();
                }
            };

            _nameText.Text = _product.Description;

            // A PLU of zero or less shows as NO PLU.
            if (_product.PluCode > 0)
            {
                _pluCodeValueText.Text = _product.PluCode.ToString();
            }
            else
            {
                _pluCodeValueText.Text = "NO PLU";
            }

            // Gone rather than Invisible, so the hidden label and value take no space.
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

            // SalePrice is divided by 100 before currency formatting in the device culture; e.g.
            // 1299 becomes 12.99, shown with that culture's currency symbol.
            _sellPriceValueText.Text = (_product.SalePrice / 100f).ToString("C", CultureInfo.CurrentCulture);
            _stockOnOrderValueText.Text = $"{_product.StockOnOrderAllRetailStockPoints}";
            // "0.##" drops trailing zeros and rounds to two places: 3 shows as 3, 12.50 as 12.5,
            // and 2.456 as 2.46.
            _sohAllValueText.Text = _product.StockOnHandAllStockPoints.ToString("0.##");
            // This runs after the price is formatted, so the price uses the device culture while
            // the dates below use en-NZ. The device culture comes back after the dates.
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-NZ");
            _lastReceivedValueText.Text = StringHelper.GetDateFriendlyDisplay(_product.LastReceived);
            _lastSoldValueText.Text = StringHelper.GetDateFriendlyDisplay(_product.LastSold);
            _lastStocktakeValueText.Text = StringHelper.GetDateFriendlyDisplay(_product.LastStocktake);
            Thread.CurrentThread.CurrentCulture = culture;

            // A shelf job whose item has no quantity yet starts at ShelfLabelCount, or 1 if that
            // is zero or less; otherwise the saved LabelQuantity is shown. E.g. a shelf job with
            // LabelQuantity 0 and ShelfLabelCount 3 shows 3.
            if (_labelJob.Shelf && _product.LabelQuantity == 0)
            {
                if (_product.ShelfLabelCount > 0)
                {
                    _labelJobQuantityEdit.Text = _product.ShelfLabelCount.ToString();
                }
                else
                {
                    _labelJobQuantityEdit.Text = "1";
                }
            }
            else
            {
                _labelJobQuantityEdit.Text = _product.LabelQuantity.ToString();
            }

            return view;
        }
        
        async Task<HttpResponseMessage> DoUpdate()
        {
            // The cast needs the host to be MainActivity, whose Staff.Id goes into the request.
            var mainActivity = (MainActivity)Activity;
            // The job, staff, product and quantity all travel in the query string of the PUT.
            var quanevelHttpClient = QuanevelHttpClient.Instance(mainActivity);

            // The filter lets only digits through and the save check refuses an empty box, so
            // int.Parse gets a whole number.
            return await quanevelHttpClient.PutAsync($"{quanevelHttpClient.ServerAddress}LabelJobs?jobId={_labelJob.Id}" +
                $"&staffId={mainActivity.Staff.Id}&productId={_product.Id}" +
                $"&quantity={int.Parse(_labelJobQuantityEdit.Text)}").ConfigureAwait(false);
        }

        /// <summary>
        /// Runs whichever way the dialog closes, after a save or when the user backs out, so the
        /// target's search is reset each time.
        /// </summary>
        public override void OnDismiss(IDialogInterface dialog)
        {
            ((RetailEditLabelJobFragment)TargetFragment).ResetSearch();
            base.OnDismiss(dialog);
        }
    }
}
