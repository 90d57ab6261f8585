/*
 * Shows one drug from a dispensary order in a dialog and lets the user change its order quantity.
 * NewInstance stores the drug and the order in the fragment's arguments as JSON, OnCreate reads
 * them back, and OnCreateView fills the views and wires the OK button. The button checks the typed
 * quantity and sends it with DoUpdate as a PUT. On success it hands the returned order to the
 * target fragment, which must be a DispensaryOrderFragment, and the dialog then dismisses itself
 * once the request has been tried. Dismissing in turn asks that target to reset its search.
 */
using System;
using Android.OS;
using Android.Support.V4.App;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Support.V4.Graphics.Drawable;
using Android.Text;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json;
using Quanevel.Mobile.Android.Activities;
using Quanevel.Mobile.Android.Classes;
using Thread = System.Threading.Thread;
using System.Globalization;

namespace Quanevel.Mobile.Android.Fragments
{
    public class DispensaryOrderDrugFragment : DialogFragment
    {
        /// <summary>
        /// Both set in OnCreate from the arguments that NewInstance wrote, so they are ready before
        /// OnCreateView reads _drug.
        /// </summary>
        private DispensaryOrderItem _drug;
        private DispensaryOrder _dispOrder;
        private TextView _nameText;
        private TextView _pharmacodeValueText;
        private TextView _packsizeValueText;
        private TextView _stockOnOrderValueText;
        private TextView _sohAllText;
        private TextView _lastReceivedText;
        private TextView _lastDispensedText;
        private TextView _lastStocktakeText;
        /// <summary>
        /// Holds the quantity that DoUpdate sends; its text is read after every check in the click
        /// handler has passed.
        /// </summary>
        private EditText _orderQuantityEdit;
        private ImageView _drugImage;

        /// <summary>
        /// The drug and order go into the arguments Bundle as JSON strings rather than fields, so
        /// the platform can restore them when it recreates the fragment.
        /// </summary>
        public static DispensaryOrderDrugFragment NewInstance(DispensaryOrderItem drug, DispensaryOrder dispOrder)
        {
            var frag = new DispensaryOrderDrugFragment
            {
                Arguments = new Bundle()
            };
            frag.Arguments.PutString("drug", JsonConvert.SerializeObject(drug));
            frag.Arguments.PutString("dispOrder", JsonConvert.SerializeObject(dispOrder));
            return frag;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Depends on NewInstance having set both the "drug" and "dispOrder" keys; a fragment
            // made another way has nothing to read here.
            _drug = JsonConvert.DeserializeObject<DispensaryOrderItem>(Arguments.GetString("drug"));
            _dispOrder = JsonConvert.DeserializeObject<DispensaryOrder>(Arguments.GetString("dispOrder"));
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.fragment_dispensary_drug, container, false);

            _nameText = view.FindViewById<TextView>(Resource.Id.editName);
            _pharmacodeValueText = view.FindViewById<TextView>(Resource.Id.pharmacodeValue);
            _packsizeValueText = view.FindViewById<TextView>(Resource.Id.packsizeValue);
            _stockOnOrderValueText = view.FindViewById<TextView>(Resource.Id.stockOnOrderValue);
            _sohAllText = view.FindViewById<TextView>(Resource.Id.sohAllValue);
            _lastReceivedText = view.FindViewById<TextView>(Resource.Id.dateReceived);
            _lastDispensedText = view.FindViewById<TextView>(Resource.Id.dateDispensed);
            _lastStocktakeText = view.FindViewById<TextView>(Resource.Id.dateStocktake);
            _orderQuantityEdit = view.FindViewById<EditText>(Resource.Id.orderQuantityEdit);
            _orderQuantityEdit.SetFilters(new IInputFilter[] { new DispensaryOrderInputFilter() });
            _drugImage = view.FindViewById<ImageView>(Resource.Id.drugImage);
            var updateButton = view.FindViewById<Button>(Resource.Id.okButton);
            // Runs on the UI thread; the checks below run in order, so text that does not parse is
            // refused before the range checks see it.
            updateButton.Click += async delegate
            {
                // Text that fails to parse, such as an empty box, is refused here, so DoUpdate's
                // int.Parse only gets the digits that the filter lets through.
                if (!float.TryParse(_orderQuantityEdit.Text, out float quantity))
                {
                    Toast.MakeText(Activity, "Please enter an order quantity", ToastLength.Short).Show();
                }
                else if (quantity < 0)
                {
                    Toast.MakeText(Activity, "Cannot update negative order quantity", ToastLength.Short).Show();
                }
                else if (quantity >= 100000)
                {
                    // The upper bound is exclusive: 99999 passes and 100000 is refused.
                    Toast.MakeText(Activity, "Order quantity must be less than 100000", ToastLength.Short).Show();
                }
                else
                {
                    try
                    {
                        // This await is not configured, so the code after it comes back to the UI
                        // thread even though DoUpdate itself uses ConfigureAwait(false).
                        var response = await DoUpdate();

                        if (response.IsSuccessStatusCode)
                        {
                            var order = JsonConvert.DeserializeObject<DispensaryOrder>(await response.Content.ReadAsStringAsync().ConfigureAwait(true));

                            // Passes the old _drug, whose OrderQuantity still holds the previous
                            // value, together with the new text, so the target can show the change
                            // from one to the other.
                            Toast.MakeText(Activity, "Updated successfully", ToastLength.Short).Show();
                            ((DispensaryOrderFragment)TargetFragment).UpdateSelectedOrder(_drug, _orderQuantityEdit.Text, order);
                        }
                        else
                        {
                            if (response != null)
                            {
                                // The null-conditional covers a body that deserializes to null,
                                // leaving only the status code before the colon.
                                var error = JsonConvert.DeserializeObject<ErrorResponse>(await response.Content.ReadAsStringAsync());
                                Toast.MakeText(Activity, response.StatusCode + ": " + error?.ErrorMessage, ToastLength.Short).Show();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // HttpClient timeouts surface as TaskCanceledException, so timeouts and
                        // connection failures share one message.
                        if (e is TaskCanceledException || e is HttpRequestException)
                        {
                            Toast.MakeText(Activity, "Unable to connect to server", ToastLength.Short).Show();
                        }
                        else
                        {
                            Toast.MakeText(Activity, e.Message, ToastLength.Short).Show();
                            var client = QuanevelHttpClient.Instance(Activity);
                            // Whether the report arrived is not shown; the message already was.
                            await client.PostClientExceptionAsync(e);
                        }
                    }
                    // Reached after success and after every handled failure, so the dialog closes
                    // either way and OnDismiss runs.
                    Dismiss();
                }
            };
            if (!string.IsNullOrEmpty(_drug.Photo))
            {
                // GetBitmap returns null for data it cannot decode; in that case the image view
                // keeps its layout default.
                var bmp = GetBitmap(_drug.Photo);
                if (bmp != null)
                {
                    var roundBitmap = RoundedBitmapDrawableFactory.Create(Resources, bmp);
                    roundBitmap.CornerRadius = 10.0f;
                    _drugImage.SetImageDrawable(roundBitmap);
                }
            }

            // The dialog's numbers and dates are shown for en-NZ. The thread's own culture comes
            // back after them, so the order screen keeps the device's.
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-NZ");

            _nameText.Text = _drug.Name;
            _pharmacodeValueText.Text = _drug.Pharmacode;
            _packsizeValueText.Text = _drug.PackSize.ToString();
            // Shows this item's stock on order, then in brackets the total on order across all
            // dispensary stock points, each followed by the pack identifier.
            _stockOnOrderValueText.Text = $"{_drug.StockOnOrder}{StringHelper.PackIdentifier} ({_drug.StockOnOrderAllDispensaryStockPoints}{StringHelper.PackIdentifier})";
            _sohAllText.Text = StringHelper.GetStockOnHandFriendlyDisplay(_drug.StockOnHandAllStockPoints, _drug.PackSize);
            _lastReceivedText.Text = StringHelper.GetDateFriendlyDisplay(_drug.LastReceived);
            _lastDispensedText.Text = StringHelper.GetDateFriendlyDisplay(_drug.LastDispensed);
            _lastStocktakeText.Text = StringHelper.GetDateFriendlyDisplay(_drug.LastStocktake);
            // The box starts with the quantity already on the order, so pressing OK unchanged
            // sends the same value back.
            _orderQuantityEdit.Text = _drug.OrderQuantity.ToString();
            Thread.CurrentThread.CurrentCulture = culture;
            return view;
        }
        /// <summary>
        /// Runs for any dismissal, including back or an outside tap, so the search that
        /// DispensaryOrderFragment turned off while looking up the drug is turned back on.
        /// </summary>
        public override void OnDismiss(IDialogInterface dialog)
        {
            ((DispensaryOrderFragment)TargetFragment).ResetSearch();
            base.OnDismiss(dialog);
        }
        /// <summary>
        /// The photo is base64 text. Convert.FromBase64String throws on malformed text, which is
        /// caught here, and BitmapFactory.DecodeByteArray returns null for bytes that are not an
        /// image, so both cases yield null.
        /// </summary>
        private Bitmap GetBitmap(string photo)
        {
            try
            {
                byte[] dBytes = Convert.FromBase64String(photo);
                return BitmapFactory.DecodeByteArray(dBytes, 0, dBytes.Length);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return null;
            }
        }
        /// <summary>
        /// Sends the new quantity as a PUT with every value in the query string and no body. The
        /// URL, including the text of the quantity box, is built before the first await, so the
        /// view is read on the UI thread. int.Parse turns the checked text, such as "12", into 12.
        /// </summary>
        private async Task<HttpResponseMessage> DoUpdate()
        {
            var mainActivity = (MainActivity)Activity;
            var client = QuanevelHttpClient.Instance(mainActivity);
            return await client.PutAsync(
                client.ServerAddress
                + $"DispensaryOrders?orderId={_dispOrder.Id}" +
                $"&staffId={mainActivity.Staff.Id}" +
                $"&drugId={_drug.DrugId}&quantity={int.Parse(_orderQuantityEdit.Text)}", null
            ).ConfigureAwait(false);
        }
    }
}
