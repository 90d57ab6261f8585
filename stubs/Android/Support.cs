// Stand-in for the v4 and v7 support libraries and the Design library's NavigationView:
// fragments and dialogs, permission checks, rounded bitmaps, the drawer, the toolbar and the
// drawer's menu.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V4.Widget;
using Android.Views;
using Android.Widget;

namespace Android.Support.V4.App
{
    public class FragmentActivity : Activity
    {
        private FragmentManager _fragmentManager;

        public FragmentManager SupportFragmentManager => _fragmentManager ??= new FragmentManager(this);

        protected internal override void OnStop()
        {
            base.OnStop();
            foreach (var fragment in SupportFragmentManager.Fragments.ToList())
            {
                fragment.OnStop();
            }
        }
    }

    public class Fragment : Java.Lang.Object
    {
        public FragmentActivity Activity { get; internal set; }

        public Context Context => Activity;

        public Bundle Arguments { get; set; }

        public Fragment TargetFragment { get; private set; }

        public string Tag { get; internal set; }

        public View View { get; internal set; }

        public Resources Resources => Activity.Resources;

        internal int ContainerId { get; set; }

        /// <summary>
        /// The request code is dropped in this stub, unlike Android, which keeps it so the fragment
        /// can read it back as TargetRequestCode.
        /// </summary>
        public void SetTargetFragment(Fragment fragment, int requestCode)
        {
            TargetFragment = fragment;
        }

        public string GetString(int resId)
        {
            return Activity.GetString(resId);
        }

        public virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return null;
        }

        public virtual void OnStop()
        {
        }

        public void RequestPermissions(string[] permissions, int requestCode)
        {
            Host.RequestPermissions(this, permissions, requestCode);
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }

    /// <summary>
    /// Show registers the dialog under its tag and builds its view on top of the activity; Dismiss
    /// and the back key call OnDismiss, whose base removes it.
    /// </summary>
    public class DialogFragment : Fragment, IDialogInterface
    {
        /// <summary>
        /// The dialog is registered and its view built at once in this stub, while Android's Show
        /// commits a fragment transaction that runs later and shows the content in a separate
        /// dialog window.
        /// </summary>
        public void Show(FragmentManager manager, string tag)
        {
            manager.Add(this, null, tag);
        }

        public void Dismiss()
        {
            if (Activity.SupportFragmentManager.Fragments.Contains(this))
            {
                OnDismiss(this);
            }
        }

        public virtual void OnDismiss(IDialogInterface dialog)
        {
            Activity.SupportFragmentManager.Fragments.Remove(this);
        }
    }

    public class FragmentManager : Java.Lang.Object
    {
        internal FragmentManager(FragmentActivity activity)
        {
            Activity = activity;
        }

        internal FragmentActivity Activity { get; }

        public IList<Fragment> Fragments { get; } = new List<Fragment>();

        public Fragment FindFragmentByTag(string tag)
        {
            return Fragments.FirstOrDefault(f => f.Tag == tag);
        }

        public FragmentTransaction BeginTransaction()
        {
            return new FragmentTransaction(this);
        }

        internal void Add(Fragment fragment, ViewGroup container, string tag)
        {
            fragment.Activity = Activity;
            fragment.Tag = tag;
            fragment.ContainerId = container?.Id ?? 0;
            Fragments.Add(fragment);
            fragment.OnCreate(null);
            fragment.View = fragment.OnCreateView(Activity.LayoutInflater, container, null);
            if (container != null && fragment.View != null)
            {
                container.AddView(fragment.View);
            }
        }
    }

    /// <summary>
    /// Its operations run on the next pass of the looper after Commit, as Android's do.
    /// </summary>
    public class FragmentTransaction : Java.Lang.Object
    {
        private readonly FragmentManager _manager;
        private readonly List<Action> _operations = new List<Action>();

        internal FragmentTransaction(FragmentManager manager)
        {
            _manager = manager;
        }

        public FragmentTransaction Replace(int containerViewId, Fragment fragment)
        {
            _operations.Add(() =>
            {
                var container = _manager.Activity.FindViewById<ViewGroup>(containerViewId);
                foreach (var old in _manager.Fragments.Where(f => f.ContainerId == containerViewId).ToList())
                {
                    _manager.Fragments.Remove(old);
                }
                container.RemoveAllViews();
                _manager.Add(fragment, container, null);
            });
            return this;
        }

        public int Commit()
        {
            // Always returns 0 here, unlike Android, which returns the back stack entry's
            // identifier, or a negative number when the transaction was not added to the back
            // stack.
            Looper.MainLooper.Post(_ => _operations.ForEach(o => o()), null);
            return 0;
        }
    }
}

namespace Android.Support.V4.Content
{
    public class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission)
        {
            return Host.GrantedPermissions.Contains(permission) ? Permission.Granted : Permission.Denied;
        }
    }
}

namespace Android.Support.V4.Graphics.Drawable
{
    public class RoundedBitmapDrawable : Android.Graphics.Drawables.Drawable
    {
        internal RoundedBitmapDrawable(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        public Bitmap Bitmap { get; }

        public float CornerRadius { get; set; }
    }

    public class RoundedBitmapDrawableFactory
    {
        public static RoundedBitmapDrawable Create(Resources res, Bitmap bitmap)
        {
            return new RoundedBitmapDrawable(bitmap);
        }
    }
}

namespace Android.Support.V4.Widget
{
    /// <summary>
    /// Its last child is the drawer.
    /// </summary>
    public class DrawerLayout : ViewGroup
    {
        private readonly List<IDrawerListener> _listeners = new List<IDrawerListener>();
        private bool _open;

        public DrawerLayout(Context context) : base(context)
        {
        }

        public void AddDrawerListener(IDrawerListener listener)
        {
            _listeners.Add(listener);
        }

        /// <summary>
        /// The gravity is ignored in this stub, so one flag answers for every side, unlike Android,
        /// which checks the drawer at that gravity.
        /// </summary>
        public bool IsDrawerOpen(int gravity)
        {
            return _open;
        }

        /// <summary>
        /// The drawer opens at once and listeners hear of it synchronously in this stub, while
        /// Android animates the drawer and calls OnDrawerOpened only when the animation ends.
        /// </summary>
        public void OpenDrawer(int gravity)
        {
            if (!_open)
            {
                _open = true;
                _listeners.ForEach(l => l.OnDrawerOpened(GetChildAt(ChildCount - 1)));
            }
        }

        /// <summary>
        /// Listeners are not told of closing here, unlike Android, which calls OnDrawerClosed.
        /// </summary>
        public void CloseDrawers()
        {
            _open = false;
        }

        public interface IDrawerListener
        {
            void OnDrawerOpened(View drawerView);
        }
    }
}

namespace Android.Support.V7.App
{
    public class AppCompatActivity : FragmentActivity
    {
        /// <summary>
        /// Does nothing in this stub, unlike Android, which makes the toolbar the activity's action
        /// bar.
        /// </summary>
        public void SetSupportActionBar(Android.Support.V7.Widget.Toolbar toolbar)
        {
        }
    }

    public class ActionBarDrawerToggle : Java.Lang.Object, DrawerLayout.IDrawerListener
    {
        public ActionBarDrawerToggle(Activity activity, DrawerLayout drawerLayout, Android.Support.V7.Widget.Toolbar toolbar, int openDrawerContentDescRes, int closeDrawerContentDescRes)
        {
        }

        public virtual void OnDrawerOpened(View drawerView)
        {
        }
    }
}

namespace Android.Support.V7.Widget
{
    public class Toolbar : ViewGroup
    {
        public Toolbar(Context context) : base(context)
        {
        }
    }
}

namespace Android.Support.Design.Widget
{
    public class NavigationView : ViewGroup
    {
        private readonly NavigationMenu _menu;

        public NavigationView(Context context) : base(context)
        {
            _menu = new NavigationMenu(this);
        }

        public IMenu Menu => _menu;

        public event EventHandler<NavigationItemSelectedEventArgs> NavigationItemSelected;

        public void InflateMenu(int resId)
        {
            foreach (var item in Resources.Xml("Menu", resId).Elements())
            {
                _menu.Items.Add(new MenuItem(Context.Resources.IdAttribute(item), Context.Resources.Attribute(item, "title")));
            }
        }

        public class NavigationItemSelectedEventArgs : EventArgs
        {
            public NavigationItemSelectedEventArgs(IMenuItem menuItem)
            {
                MenuItem = menuItem;
            }

            public IMenuItem MenuItem { get; }
        }

        private class NavigationMenu : Java.Lang.Object, IMenu
        {
            private readonly NavigationView _view;
            public readonly List<IMenuItem> Items = new List<IMenuItem>();

            public NavigationMenu(NavigationView view)
            {
                _view = view;
            }

            public int Size()
            {
                return Items.Count;
            }

            public IMenuItem GetItem(int index)
            {
                return Items[index];
            }

            public bool PerformIdentifierAction(int id, int flags)
            {
                var item = Items.FirstOrDefault(i => i.ItemId == id);
                if (item == null)
                {
                    return false;
                }
                _view.NavigationItemSelected?.Invoke(_view, new NavigationItemSelectedEventArgs(item));
                return true;
            }
        }

        private class MenuItem : Java.Lang.Object, IMenuItem
        {
            public MenuItem(int itemId, string title)
            {
                ItemId = itemId;
                TitleFormatted = new Java.Lang.String(title);
            }

            public int ItemId { get; }
            public Java.Lang.ICharSequence TitleFormatted { get; }
        }
    }
}
