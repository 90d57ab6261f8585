using Android.App;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Views;
using Newtonsoft.Json;
using Quanevel.Mobile.Android.Classes;
using Quanevel.Mobile.Android.Fragments;
using Fragment = Android.Support.V4.App.Fragment;
using Toolbar = Android.Support.V7.Widget.Toolbar;

namespace Quanevel.Mobile.Android.Activities
{
    /// <summary>
    /// Hosts the screens for the signed-in staff member; the navigation drawer's menu opens each
    /// one in the content frame, starting with Defer Rxs.
    /// </summary>
    [Activity(Label = "@string/app_name")]
    public class MainActivity : AppCompatActivity
    {
        private DrawerLayout _drawerLayout;

        public Staff Staff { get; private set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_main);
            // The starting activity must put the staff member as JSON under "staff". Without that
            // extra the value is null, and deserialising it throws.
            Staff = JsonConvert.DeserializeObject<Staff>(Intent.GetStringExtra("staff"));

            var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            _drawerLayout = FindViewById<DrawerLayout>(Resource.Id.drawer_layout);
            _drawerLayout.AddDrawerListener(new CustomDrawerListener(this, _drawerLayout, toolbar, Resource.String.drawer_open, Resource.String.drawer_close));

            var navigationView = FindViewById<NavigationView>(Resource.Id.nav_view);
            // Each menu item id should have a case in ShowScreen. An id with no case opens Defer
            // Rxs.
            navigationView.InflateMenu(Resource.Menu.drawer_menu);
            navigationView.NavigationItemSelected += (sender, e) =>
            {
                ShowScreen(e.MenuItem.ItemId);
                _drawerLayout.CloseDrawers();
            };
            ShowScreen(Resource.Id.nav_defer_rxs);
        }

        private void ShowScreen(int menuItemId)
        {
            Fragment fragment;
            switch (menuItemId)
            {
                case Resource.Id.nav_dispensary_order:
                    fragment = new DispensaryOrderFragment();
                    break;
                case Resource.Id.nav_dispensary_stocktake:
                    fragment = new DispensaryStocktakeFragment();
                    break;
                case Resource.Id.nav_retail_order:
                    fragment = new RetailOrderFragment();
                    break;
                case Resource.Id.nav_retail_stocktake:
                    fragment = new RetailStocktakeFragment();
                    break;
                case Resource.Id.nav_label_job:
                    fragment = new RetailEditLabelJobFragment();
                    break;
                default:
                    fragment = new DispensaryDeferRxsFragment();
                    break;
            }
            // Replace drops whatever fragment holds content_frame. Commit only schedules the
            // change, so the new fragment is not yet attached when ShowScreen returns.
            SupportFragmentManager.BeginTransaction().Replace(Resource.Id.content_frame, fragment).Commit();
        }

        /// <summary>
        /// The flag affects only this activity's window and stays until EndKeepScreenOn clears it,
        /// so each Begin needs a matching End.
        /// </summary>
        public void BeginKeepScreenOn()
        {
            Window.AddFlags(WindowManagerFlags.KeepScreenOn);
        }

        public void EndKeepScreenOn()
        {
            Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
        }
    }
}
