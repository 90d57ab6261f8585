/*
 * Adds to the barcode search fragment two public text views and a spinner, which this class never
 * assigns itself.
 */
using Android.Gms.Vision;
using Android.Gms.Vision.Barcodes;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using Quanevel.Mobile.Android.Classes;

namespace Quanevel.Mobile.Android.Fragments;

public class BaseOrderFragment : BaseSearchFragment
{
    public TextView _stockPointName, _orderValue;
    public Spinner _spinner;
}
