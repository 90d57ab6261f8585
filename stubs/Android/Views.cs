// Stand-in for Android.Views and Android.Views.InputMethods: the view tree, layout inflation from
// the app's layout XML, surfaces, windows, menus and the soft keyboard.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Widget;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8
    }

    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public int Id { get; set; }

        public virtual bool Enabled { get; set; } = true;

        public virtual ViewStates Visibility { get; set; }

        public IBinder WindowToken => (Context as Activity)?.Window;

        public event EventHandler Click;

        public T FindViewById<T>(int id) where T : View
        {
            return (T)Find(id);
        }

        internal virtual View Find(int id)
        {
            return Id == id ? this : null;
        }

        /// <summary>
        /// Returns true even with no Click handler, unlike Android, which returns true only when a
        /// click listener was called.
        /// </summary>
        public virtual bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Always takes focus and returns true here, while Android refuses focus to views that are
        /// not focusable, visible and enabled, and then returns false.
        /// </summary>
        public bool RequestFocus()
        {
            if (Context is Activity activity)
            {
                activity.CurrentFocus = this;
            }
            return true;
        }

        /// <summary>
        /// The view leaves its window.
        /// </summary>
        internal virtual void Detach()
        {
        }
    }

    public class ViewGroup : View
    {
        private readonly List<View> _children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public int ChildCount => _children.Count;

        public View GetChildAt(int index)
        {
            return _children[index];
        }

        public void AddView(View child)
        {
            _children.Add(child);
        }

        public void RemoveAllViews()
        {
            Detach();
            _children.Clear();
        }

        internal override View Find(int id)
        {
            return base.Find(id) ?? _children.Select(c => c.Find(id)).FirstOrDefault(v => v != null);
        }

        internal override void Detach()
        {
            _children.ForEach(c => c.Detach());
        }
    }

    /// <summary>
    /// Builds views from the app's layout XML: the element's class name picks the view type, any
    /// other element is a plain container, and id, text, visibility and enabled are honoured.
    /// </summary>
    public class LayoutInflater : Java.Lang.Object
    {
        private static readonly Dictionary<string, Type> ViewTypes = typeof(View).Assembly.GetTypes().Where(t => typeof(View).IsAssignableFrom(t) && !t.IsAbstract).ToDictionary(t => t.Name);
        private readonly Context _context;

        internal LayoutInflater(Context context)
        {
            _context = context;
        }

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var view = Create(Content.Res.Resources.Xml("Layout", resource));
            if (root != null && attachToRoot)
            {
                root.AddView(view);
                return root;
            }
            return view;
        }

        private View Create(XElement element)
        {
            var name = element.Name.LocalName;
            // An element whose name matches no view type becomes a plain ViewGroup in this stub,
            // unlike Android, which throws an InflateException for an unknown class; only id,
            // visibility, enabled and text are read.
            var view = (View)Activator.CreateInstance(ViewTypes.GetValueOrDefault(name.Substring(name.LastIndexOf('.') + 1), typeof(ViewGroup)), _context);
            var resources = _context.Resources;
            view.Id = resources.IdAttribute(element);
            if (resources.Attribute(element, "visibility") is string visibility)
            {
                view.Visibility = Enum.Parse<ViewStates>(visibility, true);
            }
            view.Enabled = resources.Attribute(element, "enabled") != "false";
            if (view is TextView textView)
            {
                textView.Text = resources.Attribute(element, "text");
            }
            foreach (var child in element.Elements())
            {
                ((ViewGroup)view).AddView(Create(child));
            }
            return view;
        }
    }

    public interface ISurfaceHolder
    {
        void AddCallback(ISurfaceHolderCallback callback);
    }

    public interface ISurfaceHolderCallback
    {
        void SurfaceChanged(ISurfaceHolder holder, Format format, int width, int height);
        void SurfaceCreated(ISurfaceHolder holder);
        void SurfaceDestroyed(ISurfaceHolder holder);
    }

    /// <summary>
    /// Its surface exists while it is visible in a window: becoming visible creates it, becoming
    /// hidden or leaving the window destroys it.
    /// </summary>
    public class SurfaceView : View
    {
        private readonly SurfaceHolder _holder = new SurfaceHolder();
        private ViewStates _visibility;

        public SurfaceView(Context context) : base(context)
        {
        }

        public ISurfaceHolder Holder => _holder;

        public override ViewStates Visibility
        {
            get => _visibility;
            set
            {
                var wasVisible = _visibility == ViewStates.Visible;
                _visibility = value;
                if (!wasVisible && value == ViewStates.Visible)
                {
                    _holder.Callbacks.ForEach(c => c.SurfaceCreated(_holder));
                }
                else if (wasVisible && value != ViewStates.Visible)
                {
                    _holder.Callbacks.ForEach(c => c.SurfaceDestroyed(_holder));
                }
            }
        }

        internal override void Detach()
        {
            Visibility = ViewStates.Gone;
        }

        private class SurfaceHolder : Java.Lang.Object, ISurfaceHolder
        {
            public readonly List<ISurfaceHolderCallback> Callbacks = new List<ISurfaceHolderCallback>();

            public void AddCallback(ISurfaceHolderCallback callback)
            {
                Callbacks.Add(callback);
            }
        }
    }

    public interface IMenuItem
    {
        int ItemId { get; }
        Java.Lang.ICharSequence TitleFormatted { get; }
    }

    public interface IMenu
    {
        int Size();
        IMenuItem GetItem(int index);
        bool PerformIdentifierAction(int id, int flags);
    }

    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 0x80
    }

    public class Window : Java.Lang.Object, IBinder
    {
        public WindowManagerFlags Flags { get; private set; }

        public void AddFlags(WindowManagerFlags flags)
        {
            Flags |= flags;
        }

        public void ClearFlags(WindowManagerFlags flags)
        {
            Flags &= ~flags;
        }
    }

    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    internal class WindowManager : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay { get; } = new Display();
    }

    public class Display : Java.Lang.Object
    {
        /// <summary>
        /// Always reports 1080 by 1920 pixels and sets no density, unlike Android, which fills in
        /// the real display's size and density.
        /// </summary>
        public void GetMetrics(DisplayMetrics outMetrics)
        {
            outMetrics.WidthPixels = 1080;
            outMetrics.HeightPixels = 1920;
        }
    }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction
    {
        Done = 6
    }

    [Flags]
    public enum HideSoftInputFlags
    {
        None = 0
    }

    public class InputMethodManager : Java.Lang.Object
    {
        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags)
        {
            if (!Host.KeyboardShown || windowToken == null)
            {
                return false;
            }
            Host.KeyboardShown = false;
            Host.Report("keyboard hidden");
            return true;
        }
    }
}
