/*
 * Extends the toolbar drawer toggle so that opening the navigation drawer also closes the
 * on-screen keyboard for whichever view in the activity holds focus.
 */
using Android.App;
using Android.Content;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Views.InputMethods;

namespace Quanevel.Mobile.Android.Classes
{
    internal class CustomDrawerListener : ActionBarDrawerToggle
    {
        private Activity _activity;

        public CustomDrawerListener(Activity activity, DrawerLayout drawerLayout, Toolbar toolbar, int openDrawerContentDescRes, int closeDrawerContentDescRes) : base(activity, drawerLayout, toolbar, openDrawerContentDescRes, closeDrawerContentDescRes)
        {
            _activity = activity;
        }

        public override void OnDrawerOpened(View drawerView)
        {
            base.OnDrawerOpened(drawerView);

            // Both the input service and the focused view can be null, for example when nothing
            // has focus, and the keyboard is hidden only when both exist.
            var imm = (InputMethodManager)_activity.GetSystemService(Context.InputMethodService);
            var currentFocus = _activity.CurrentFocus;

            if (imm != null && currentFocus != null)
            {
                imm.HideSoftInputFromWindow(currentFocus.WindowToken, HideSoftInputFlags.None);
            }
        }
    }
}
