// Stand-in for the phone: launches the app's MainLauncher activity on the Android stand-in's UI
// thread, delivers the user's commands there, and once the app is idle shows the screen as text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Android.App;
using Android.Gms.Vision;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V4.Widget;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;

namespace Device
{
    public class Phone
    {
        private const int GravityStart = 0x800003;

        public Phone(Assembly app)
        {
            Host.Launch(app);
        }

        /// <summary>
        /// Carries out one command: type ID TEXT, tap ID, done ID, submit TEXT, pick ID N, scan CODE,
        /// drawer or back. Returns the screen after it.
        /// </summary>
        public string Do(string command)
        {
            var words = command.Trim().Split(' ', 2);
            var argument = words.Length > 1 ? words[1] : "";
            string problem = null;
            Host.Run(() => problem = Execute(words[0], argument));
            return (problem == null ? "" : problem + Environment.NewLine) + Screen();
        }

        private string Execute(string verb, string argument)
        {
            if (!(Host.Top is FragmentActivity activity))
            {
                return "the app is closed";
            }
            var dialog = activity.SupportFragmentManager.Fragments.OfType<DialogFragment>().LastOrDefault();
            var drawer = All<DrawerLayout>(activity.ContentView).FirstOrDefault();
            var drawerOpen = drawer != null && drawer.IsDrawerOpen(GravityStart);
            var list = All<Spinner>(activity.ContentView).FirstOrDefault(s => s.Showing);
            // Only the top layer takes input: the dialog, else the open drawer, else an open
            // spinner list, else the screen.
            var layer = dialog?.View ?? (drawerOpen ? All<NavigationView>(drawer).First() : list ?? activity.ContentView);
            var open = dialog != null ? "a dialog is open" : drawerOpen ? "the drawer is open" : list != null ? $"the {Name(activity, list.Id)} list is open" : null;
            var words = argument.Split(' ', 2);
            var text = words.Length > 1 ? words[1] : "";
            var id = activity.Resources.GetIdentifier(words[0], "id", null);
            var view = layer.FindViewById<View>(id);
            var beneath = verb switch
            {
                "submit" or "drawer" => true,
                "tap" when layer is NavigationView => false,
                "type" or "done" or "tap" or "pick" => view == null && id != 0,
                _ => false
            };
            if (open != null && beneath)
            {
                return open;
            }
            var searchText = activity.Resources.GetIdentifier("android:id/search_src_text", null, null);
            switch (verb)
            {
                case "type" when view is SearchView search:
                    search.FindViewById<EditText>(searchText).Type(text);
                    return null;
                case "type" when view is EditText edit:
                    edit.Type(text);
                    return null;
                case "done" when view is SearchView search:
                    search.SetQuery(search.Query, true);
                    return null;
                case "done" when view is EditText edit:
                    edit.OnEditorAction(ImeAction.Done);
                    return null;
                case "tap" when layer is NavigationView navigation:
                    return navigation.Menu.PerformIdentifierAction(id, 0) ? null : $"no {words[0]} in the drawer";
                case "tap" when view != null:
                    if (!view.Enabled || view.Visibility != ViewStates.Visible)
                    {
                        return $"{words[0]} can't be tapped";
                    }
                    view.PerformClick();
                    return null;
                case "pick" when view is Spinner spinner:
                    if (!spinner.Showing && !spinner.Enabled)
                    {
                        return $"{words[0]} is disabled";
                    }
                    if (!int.TryParse(text, out var row) || row < 0 || row >= (spinner.Adapter?.Count ?? 0))
                    {
                        return $"{words[0]} has no row {text}".TrimEnd();
                    }
                    spinner.PerformClick();
                    spinner.SetSelection(row);
                    spinner.Showing = false;
                    return null;
                case "submit":
                    var screenSearch = All<SearchView>(activity.ContentView).First();
                    screenSearch.FindViewById<EditText>(searchText).Type(argument);
                    screenSearch.SetQuery(screenSearch.Query, true);
                    return null;
                case "scan":
                    return CameraSource.See(argument) ? null : "the camera is off";
                case "drawer" when drawer != null:
                    drawer.OpenDrawer(GravityStart);
                    return null;
                case "back":
                    if (dialog != null)
                    {
                        dialog.Dismiss();
                    }
                    else if (drawerOpen)
                    {
                        drawer.CloseDrawers();
                    }
                    else if (list != null)
                    {
                        list.Showing = false;
                    }
                    else
                    {
                        activity.Finish();
                    }
                    return null;
                default:
                    return $"can't {verb} {argument}".TrimEnd();
            }
        }

        /// <summary>
        /// The title, each shown view that has an id with its text or state, the dialog on top, the
        /// open drawer's menu, then the toasts, tones and keyboard changes since the last command.
        /// </summary>
        public string Screen()
        {
            var screen = new StringBuilder();
            Host.Run(() =>
            {
                if (!(Host.Top is FragmentActivity activity))
                {
                    screen.AppendLine("(the app is closed)");
                    return;
                }
                screen.AppendLine($"== {activity.Title} ==");
                var drawer = All<DrawerLayout>(activity.ContentView).FirstOrDefault();
                Describe(activity.ContentView, screen, drawer?.GetChildAt(drawer.ChildCount - 1));
                foreach (var dialog in activity.SupportFragmentManager.Fragments.OfType<DialogFragment>())
                {
                    screen.AppendLine("-- dialog --");
                    Describe(dialog.View, screen, null);
                }
                if (drawer != null && drawer.IsDrawerOpen(GravityStart))
                {
                    screen.AppendLine("-- drawer --");
                    var menu = All<NavigationView>(drawer).First().Menu;
                    for (var i = 0; i < menu.Size(); i++)
                    {
                        screen.AppendLine($"{Name(activity, menu.GetItem(i).ItemId)}: {menu.GetItem(i).TitleFormatted}");
                    }
                }
                if (activity.Window.Flags.HasFlag(WindowManagerFlags.KeepScreenOn))
                {
                    screen.AppendLine("(screen kept on)");
                }
            });
            foreach (var message in Host.TakeMessages())
            {
                screen.AppendLine(message);
            }
            return screen.ToString();
        }

        private static void Describe(View view, StringBuilder screen, View skip)
        {
            if (view == null || view == skip || view.Visibility != ViewStates.Visible)
            {
                return;
            }
            var name = Name(view.Context as Activity, view.Id);
            var state = view.Enabled ? "" : " (disabled)";
            switch (view)
            {
                case SearchView search:
                    screen.AppendLine($"{name}: {(search.Query.Length > 0 ? search.Query : "[" + search.QueryHint + "]")}{state}");
                    return;
                case Spinner spinner:
                    screen.AppendLine($"{name}: {Row(spinner, spinner.SelectedItemPosition)}{state}");
                    for (var i = 0; spinner.Showing && i < spinner.Adapter?.Count; i++)
                    {
                        screen.AppendLine($"  {i}: {Row(spinner, i)}");
                    }
                    return;
                case ViewGroup group:
                    for (var i = 0; i < group.ChildCount; i++)
                    {
                        Describe(group.GetChildAt(i), screen, skip);
                    }
                    return;
                case CompoundButton button:
                    screen.AppendLine($"{name}: {button.Text} {(button.Checked ? "on" : "off")}{state}");
                    return;
                case Button button:
                    screen.AppendLine($"{name} [{button.Text}]{state}");
                    return;
                case TextView textView when name != null:
                    screen.AppendLine($"{name}: {textView.Text.Replace(Environment.NewLine, " / ")}{state}");
                    return;
                case ImageView image:
                    screen.AppendLine($"{name}: {(image.Drawable is Android.Support.V4.Graphics.Drawable.RoundedBitmapDrawable drawable ? $"image {drawable.Bitmap.Width}x{drawable.Bitmap.Height}" : "no image")}");
                    return;
                case SurfaceView _:
                    screen.AppendLine($"{name}: camera preview");
                    return;
            }
        }

        private static string Row(Spinner spinner, int position)
        {
            if (spinner.Adapter == null || position < 0)
            {
                return "";
            }
            var texts = All<TextView>(spinner.Adapter.GetView(position, null, spinner)).Select(t => t.Text.Replace(Environment.NewLine, " / "));
            return string.Join(" | ", texts.Where(t => t.Length > 0));
        }

        private static string Name(Activity activity, int id)
        {
            return id == 0 ? null : activity?.Resources.GetResourceEntryName(id);
        }

        private static IEnumerable<T> All<T>(View view) where T : View
        {
            if (view is T found)
            {
                yield return found;
            }
            if (view is ViewGroup group)
            {
                for (var i = 0; i < group.ChildCount; i++)
                {
                    foreach (var child in All<T>(group.GetChildAt(i)))
                    {
                        yield return child;
                    }
                }
            }
        }
    }
}
