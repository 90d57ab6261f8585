/*
 * Login screen that takes a server name and a PIN. OnCreateView fills the server box from saved
 * preferences and wires both the keyboard's Done action and the button to DoLogin. DoLogin checks
 * that neither field is blank, saves the server name and points the shared HTTP client at it
 * through UpdateServerAddress, then hands the PIN to LoginActivity. OnStop clears the PIN.
 */
using System;
using Android.Content;
using Android.OS;
using Android.Preferences;
using Android.Views;
using Android.Widget;
using Android.Views.InputMethods;
using Fragment = Android.Support.V4.App.Fragment;
using Quanevel.Mobile.Android.Activities;
using Android.App;
using Quanevel.Mobile.Android.Classes;

namespace Quanevel.Mobile.Android.Fragments
{
    public class LoginFragment : Fragment
    {
        ISharedPreferences _prefs;
        ISharedPreferencesEditor _prefsEditor;
        EditText _serverEdit;
        EditText _pinEdit;
        Button _loginButton;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.fragment_login, container, false);

            _serverEdit = view.FindViewById<EditText>(Resource.Id.serverEdit);
            _prefs = PreferenceManager.GetDefaultSharedPreferences(Context);
            _serverEdit.Text = _prefs.GetString(GetString(Resource.String.pref_server_address), string.Empty);
            _pinEdit = view.FindViewById<EditText>(Resource.Id.pinEdit);
            // Done hides the keyboard and logs in; any other action is marked unhandled so the
            // default behaviour still runs.
            _pinEdit.EditorAction += (sender, e) =>
            {
                if (e.ActionId == ImeAction.Done)
                {
                    DismissKeyboard();
                    DoLogin();
                }
                else
                {
                    e.Handled = false;
                }
            };
            _loginButton = view.FindViewById<Button>(Resource.Id.loginButton);
            _loginButton.Click += delegate { DoLogin(); };

            return view;
        }

        private void UpdateServerAddress()
        {
            _prefsEditor = _prefs.Edit();
            _prefsEditor.PutString(GetString(Resource.String.pref_server_address), _serverEdit.Text);
            // Apply writes the preference in the background, so the name is saved even if the
            // address below fails to build.
            _prefsEditor.Apply();

            var basePreAddress = GetString(Resource.String.base_pre_address);
            var basePort = GetString(Resource.String.base_port);
            var serverName = _serverEdit.Text;

            // The address is the base prefix, then the server name, ":", the port and "/". If that
            // is not a valid absolute URI, address is null and the client keeps its previous
            // address.
            Uri.TryCreate(basePreAddress + serverName + ":" + basePort + "/", UriKind.Absolute, out Uri address);
            if (address != null)
            {
                QuanevelHttpClient.Instance(Activity).ServerAddress = address;
            }
        }

        private void DismissKeyboard()
        {
            View view = Activity.CurrentFocus;
            // CurrentFocus is null when no view has focus, and then there is no keyboard to hide.
            if (view != null)
            {
                InputMethodManager imm = (InputMethodManager)Context.GetSystemService(Context.InputMethodService);
                imm.HideSoftInputFromWindow(view.WindowToken, HideSoftInputFlags.None);
            }
        }

        private void DoLogin()
        {
            if (string.IsNullOrWhiteSpace(_serverEdit.Text))
            {
                Toast.MakeText(Context, "Please enter the Quanevel Mobile server name", ToastLength.Short).Show();
                return;
            }
            if (string.IsNullOrWhiteSpace(_pinEdit.Text))
            {
                Toast.MakeText(Context, "Please enter your PIN", ToastLength.Short).Show();
                return;
            }
            // Runs before LoginActivity.DoLogin so the login request goes to the server just
            // entered.
            UpdateServerAddress();
            ((LoginActivity)Activity).DoLogin(_pinEdit.Text);
        }

        public override void OnStop()
        {
            // Clears the PIN whenever the fragment stops, so it is not still filled in when the
            // screen comes back.
            _pinEdit.Text = "";
            base.OnStop();
        }
    }
}
