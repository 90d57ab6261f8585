// Stand-in for Android.Widget: the widgets that the app's layouts hold, their adapters and toasts.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;

namespace Android.Widget
{
    public class TextView : View
    {
        private string _text = "";

        public TextView(Context context) : base(context)
        {
        }

        public virtual string Text
        {
            get => _text;
            set => _text = value ?? "";
        }

        public event EventHandler<EditorActionEventArgs> EditorAction;

        /// <summary>
        /// The keyboard's action key on this field.
        /// </summary>
        public void OnEditorAction(ImeAction actionCode)
        {
            EditorAction?.Invoke(this, new EditorActionEventArgs(true, actionCode));
        }

        public class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(bool handled, ImeAction actionId)
            {
                Handled = handled;
                ActionId = actionId;
            }

            public bool Handled { get; set; }
            public ImeAction ActionId { get; }
        }
    }

    /// <summary>
    /// Applies its input filters as Android does: to the whole text when code sets it, and to each
    /// typed key against the text before it.
    /// </summary>
    public class EditText : TextView
    {
        private IInputFilter[] _filters = new IInputFilter[0];

        public EditText(Context context) : base(context)
        {
        }

        public override string Text
        {
            get => base.Text;
            set => base.Text = Filter(value ?? "", "");
        }

        public void SetFilters(IInputFilter[] filters)
        {
            _filters = filters;
        }

        /// <summary>
        /// The device types at the end of the text, where the app always puts the cursor.
        /// </summary>
        public void SetSelection(int index)
        {
        }

        /// <summary>
        /// The user taps the field, clears it and types the text key by key at its end.
        /// </summary>
        public void Type(string text)
        {
            RequestFocus();
            Host.ShowKeyboard();
            base.Text = "";
            foreach (var key in text)
            {
                base.Text += Filter(key.ToString(), base.Text);
            }
        }

        private string Filter(string source, string dest)
        {
            foreach (var filter in _filters)
            {
                var filtered = filter.FilterFormatted(new Java.Lang.String(source), 0, source.Length, new SpannedString(dest), dest.Length, dest.Length);
                if (filtered != null)
                {
                    source = filtered.ToString();
                }
            }
            return source;
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }
    }

    public class CompoundButton : Button
    {
        private bool _checked;

        public CompoundButton(Context context) : base(context)
        {
        }

        public bool Checked
        {
            get => _checked;
            set
            {
                if (_checked != value)
                {
                    _checked = value;
                    CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
                }
            }
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public override bool PerformClick()
        {
            Checked = !Checked;
            return base.PerformClick();
        }

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked)
            {
                IsChecked = isChecked;
            }

            public bool IsChecked { get; }
        }
    }

    public class Switch : CompoundButton
    {
        public Switch(Context context) : base(context)
        {
        }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }

        public Drawable Drawable { get; private set; }

        public void SetImageDrawable(Drawable drawable)
        {
            Drawable = drawable;
        }
    }

    /// <summary>
    /// Keeps its query in an inner EditText with the framework's search_src_text id.
    /// </summary>
    public class SearchView : ViewGroup
    {
        private readonly EditText _searchSrcText;

        public SearchView(Context context) : base(context)
        {
            _searchSrcText = new EditText(context) { Id = Android.Resource.Id.SearchSrcText };
            AddView(_searchSrcText);
        }

        public string Query => _searchSrcText.Text;

        public string QueryHint { get; private set; }

        public event EventHandler<QueryTextSubmitEventArgs> QueryTextSubmit;

        public void SetQueryHint(string hint)
        {
            QueryHint = hint;
        }

        public void SetQuery(string query, bool submit)
        {
            _searchSrcText.Text = query;
            if (submit && !string.IsNullOrWhiteSpace(query))
            {
                QueryTextSubmit?.Invoke(this, new QueryTextSubmitEventArgs(false, query));
            }
        }

        public class QueryTextSubmitEventArgs : EventArgs
        {
            public QueryTextSubmitEventArgs(bool handled, string query)
            {
                Handled = handled;
                Query = query;
            }

            public bool Handled { get; set; }
            public string Query { get; }
        }
    }

    public abstract class AdapterView : ViewGroup
    {
        protected AdapterView(Context context) : base(context)
        {
        }

        public int SelectedItemPosition { get; protected set; } = -1;

        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        protected void OnItemSelected(int position)
        {
            // The row view is null and the id equals the position in this stub, unlike Android,
            // which passes the selected row's view and its adapter item id.
            ItemSelected?.Invoke(this, new ItemSelectedEventArgs(this, null, position, position));
        }

        public class ItemSelectedEventArgs : EventArgs
        {
            /// <summary>
            /// Only the position is kept here, unlike Xamarin's arguments, which also expose the
            /// parent, the view and the id.
            /// </summary>
            public ItemSelectedEventArgs(AdapterView parent, View view, int position, long id)
            {
                Position = position;
            }

            public int Position { get; }
        }
    }

    /// <summary>
    /// Tells of a new selection on the next pass of the looper, once for each change, as Android
    /// does after layout; a new adapter selects its first row.
    /// </summary>
    public class Spinner : AdapterView
    {
        private BaseAdapter _adapter;
        private int _notifiedPosition = -1;

        public Spinner(Context context) : base(context)
        {
        }

        public BaseAdapter Adapter
        {
            get => _adapter;
            set
            {
                _adapter = value;
                _notifiedPosition = -1;
                SetSelection(value.Count > 0 ? 0 : -1);
            }
        }

        /// <summary>
        /// Whether the list of rows is open.
        /// </summary>
        public bool Showing { get; set; }

        public void SetSelection(int position)
        {
            SelectedItemPosition = position;
            Looper.MainLooper.Post(_ =>
            {
                if (SelectedItemPosition != _notifiedPosition && SelectedItemPosition >= 0)
                {
                    _notifiedPosition = SelectedItemPosition;
                    OnItemSelected(SelectedItemPosition);
                }
            }, null);
        }

        public override bool PerformClick()
        {
            Showing = true;
            return true;
        }
    }

    public abstract class BaseAdapter : Java.Lang.Object
    {
        public abstract int Count { get; }

        public abstract View GetView(int position, View convertView, ViewGroup parent);
    }

    /// <summary>
    /// Shows each object's text in the framework's one-line row.
    /// </summary>
    public class ArrayAdapter<T> : BaseAdapter
    {
        private readonly Context _context;
        private readonly IList<T> _objects;

        public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects)
        {
            _context = context;
            _objects = objects;
        }

        public override int Count => _objects.Count;

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // The layout resource given to the constructor is ignored: each row is a new TextView
            // with the framework's text1 id, unlike Android, which inflates the given layout and
            // reuses convertView.
            return new TextView(_context) { Id = Android.Resource.Id.Text1, Text = _objects[position]?.ToString() };
        }
    }

    /// <summary>
    /// Binds each row's values under the "from" keys to the text views with the "to" ids, in
    /// order, in a row inflated from the resource layout.
    /// </summary>
    public class SimpleAdapter : BaseAdapter
    {
        private readonly Context _context;
        private readonly IList<IDictionary<string, object>> _data;
        private readonly int _resource;
        private readonly string[] _from;
        private readonly int[] _to;

        public SimpleAdapter(Context context, IList<IDictionary<string, object>> data, int resource, string[] from, int[] to)
        {
            _context = context;
            _data = data;
            _resource = resource;
            _from = from;
            _to = to;
        }

        public override int Count => _data.Count;

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = new LayoutInflater(_context).Inflate(_resource, parent, false);
            for (var i = 0; i < _to.Length; i++)
            {
                view.FindViewById<TextView>(_to[i]).Text = _data[position].TryGetValue(_from[i], out var value) ? value?.ToString() : "";
            }
            return view;
        }
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1
    }

    public class Toast : Java.Lang.Object
    {
        private readonly string _text;

        private Toast(string text)
        {
            _text = text;
        }

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            // The duration is ignored in this stub, and Show only reports the text at once, unlike
            // Android, which queues the toast on screen for a short or long time.
            return new Toast(text);
        }

        public void Show()
        {
            Host.Report("toast: " + _text);
        }
    }
}
