// Stand-in for Android.App: activities, and the host side of the system that starts them, answers
// permission requests and shows toasts, tones and the keyboard, which the device in stubs/Device drives.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Vision;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
    }

    public class Activity : Context
    {
        public Intent Intent { get; internal set; }

        public Window Window { get; } = new Window();

        public View CurrentFocus { get; internal set; }

        public string Title { get; set; }

        public View ContentView { get; private set; }

        public LayoutInflater LayoutInflater => new LayoutInflater(this);

        public IWindowManager WindowManager { get; } = new WindowManager();

        protected internal virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected internal virtual void OnStop()
        {
        }

        public void SetContentView(int layoutResID)
        {
            ContentView = LayoutInflater.Inflate(layoutResID, null, false);
        }

        public T FindViewById<T>(int id) where T : View
        {
            return ContentView?.FindViewById<T>(id);
        }

        public void SetTitle(int titleId)
        {
            Title = GetString(titleId);
        }

        public void StartActivity(Intent intent)
        {
            Host.Start(intent);
        }

        /// <summary>
        /// Stops the activity and takes down its window, as leaving it does.
        /// </summary>
        public void Finish()
        {
            OnStop();
            ContentView?.Detach();
            Host.Activities.Remove(this);
        }

        public void RunOnUiThread(Action action)
        {
            Looper.MainLooper.Post(_ => action(), null);
        }
    }

    /// <summary>
    /// The system around the app: its activity stack, the permission answers, and the lines of
    /// text by which the device shows toasts, tones and the keyboard.
    /// </summary>
    public static class Host
    {
        private static readonly List<string> Messages = new List<string>();
        internal static readonly HashSet<string> GrantedPermissions = new HashSet<string>();

        public static List<Activity> Activities { get; } = new List<Activity>();

        public static Activity Top => Activities.LastOrDefault();

        public static bool KeyboardShown { get; internal set; }

        /// <summary>
        /// How the user answers the next permission request.
        /// </summary>
        public static Permission PermissionAnswer { get; set; } = Permission.Granted;

        public static string DataDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "data");

        public static void Report(string message)
        {
            lock (Messages)
            {
                Messages.Add(message);
            }
        }

        /// <summary>
        /// The toasts, tones and keyboard changes since the last call.
        /// </summary>
        public static List<string> TakeMessages()
        {
            lock (Messages)
            {
                var messages = Messages.ToList();
                Messages.Clear();
                return messages;
            }
        }

        /// <summary>
        /// Runs the action on the UI thread, as input is delivered, and waits until the app is idle.
        /// </summary>
        public static void Run(Action action)
        {
            Looper.MainLooper.Post(_ => action(), null);
            Looper.MainLooper.WaitIdle();
        }

        /// <summary>
        /// Starts the app afresh, in the device's culture, at its activity marked MainLauncher, as the
        /// launcher does.
        /// </summary>
        public static void Launch(Assembly app)
        {
            Run(() =>
            {
                CultureInfo.CurrentCulture = CultureInfo.InstalledUICulture;
                Close();
                GrantedPermissions.Clear();
                Start(new Intent(null, app.GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)));
            });
        }

        /// <summary>
        /// An exception that the app doesn't catch ends the app, as on Android.
        /// </summary>
        internal static void Crash(Exception e)
        {
            Report("crash: " + e);
            Close();
        }

        /// <summary>
        /// The app's process goes: its activities, its camera and its keyboard with it.
        /// </summary>
        private static void Close()
        {
            Activities.Clear();
            CameraSource.Started.Clear();
            KeyboardShown = false;
        }

        internal static void Start(Intent intent)
        {
            var previous = Top;
            var activity = (Activity)Activator.CreateInstance(intent.ActivityType);
            activity.Intent = intent;
            var label = intent.ActivityType.GetCustomAttribute<ActivityAttribute>()?.Label;
            activity.Title = label != null && label.StartsWith("@") ? activity.GetString(activity.Resources.GetIdentifier(label.Substring(1), null, null)) : label;
            Activities.Add(activity);
            activity.OnCreate(null);
            previous?.OnStop();
        }

        internal static void ShowKeyboard()
        {
            if (!KeyboardShown)
            {
                KeyboardShown = true;
                Report("keyboard shown");
            }
        }

        internal static void RequestPermissions(Fragment fragment, string[] permissions, int requestCode)
        {
            var answer = PermissionAnswer;
            foreach (var permission in permissions)
            {
                Report($"permission {permission}: {answer}");
                if (answer == Permission.Granted)
                {
                    GrantedPermissions.Add(permission);
                }
            }
            Looper.MainLooper.Post(_ => fragment.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => answer).ToArray()), null);
        }
    }
}
