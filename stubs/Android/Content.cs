// Stand-in for Android.Content, Android.Content.PM, Android.Content.Res and Android.Preferences:
// contexts, intents, the app's resources as read from its assembly, permissions and preferences
// kept in a small file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Runtime;
using Android.Views.InputMethods;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string InputMethodService = "input_method";

        public Resources Resources { get; } = new Resources();

        public PackageManager PackageManager { get; } = new PackageManager();

        public Java.Lang.Object GetSystemService(string name)
        {
            // Only input_method gives a service in this stub, and every other name gives null.
            // Android returns its other system services.
            return name == InputMethodService ? new InputMethodManager() : null;
        }

        public string GetString(int resId)
        {
            return Resources.GetString(resId);
        }
    }

    public class Intent : Java.Lang.Object
    {
        private readonly Dictionary<string, string> _extras = new Dictionary<string, string>();

        public Intent(Context packageContext, Type type)
        {
            ActivityType = type;
        }

        internal Type ActivityType { get; }

        public Intent PutExtra(string name, string value)
        {
            _extras[name] = value;
            return this;
        }

        public string GetStringExtra(string name)
        {
            return _extras.TryGetValue(name, out var value) ? value : null;
        }
    }

    public interface IDialogInterface
    {
        void Dismiss();
    }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        void Apply();
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    public class PackageManager : Java.Lang.Object
    {
        public const string FeatureCamera = "android.hardware.camera";

        /// <summary>
        /// The device has a camera and nothing else that the app asks about.
        /// </summary>
        public bool HasSystemFeature(string name)
        {
            // This stub is fixed to true for the camera only, whatever the device. Android reports
            // the device's real features.
            return name == FeatureCamera;
        }
    }
}

namespace Android.Content.Res
{
    /// <summary>
    /// The app's resources: ids come from its Resource class, named by its ResourceDesigner
    /// attribute as Xamarin does, and layouts, menus and strings from the XML embedded in it.
    /// </summary>
    public class Resources : Java.Lang.Object
    {
        private const string AndroidNamespace = "http://schemas.android.com/apk/res/android";
        private static readonly Dictionary<string, int> FrameworkIds = new Dictionary<string, int>
        {
            { "id/search_src_text", Android.Resource.Id.SearchSrcText }
        };
        private static Assembly _app;
        private static Type _resource;

        private static Type AppResource
        {
            get
            {
                if (_resource == null)
                {
                    _app = AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetCustomAttribute<ResourceDesignerAttribute>()?.IsApplication == true);
                    _resource = _app.GetType(_app.GetCustomAttribute<ResourceDesignerAttribute>().FullName);
                }
                return _resource;
            }
        }

        /// <summary>
        /// Takes "package:type/entry", "type/entry" with defPackage, or "entry" with both.
        /// </summary>
        public int GetIdentifier(string name, string defType, string defPackage)
        {
            var colon = name.IndexOf(':');
            var package = colon < 0 ? defPackage : name.Substring(0, colon);
            var entry = name.Substring(colon + 1);
            var type = entry.Contains('/') ? entry.Substring(0, entry.IndexOf('/')) : defType;
            entry = entry.Substring(entry.IndexOf('/') + 1);
            if (package == "android")
            {
                return FrameworkIds.TryGetValue(type + "/" + entry, out var id) ? id : 0;
            }
            var field = AppResource.GetNestedType(char.ToUpperInvariant(type[0]) + type.Substring(1))?.GetField(entry);
            return field == null ? 0 : (int)field.GetRawConstantValue();
        }

        /// <summary>
        /// The entry name of an id, or null when neither the app nor the framework has it.
        /// </summary>
        public string GetResourceEntryName(int resid)
        {
            return EntryName("Id", resid) ?? FrameworkIds.FirstOrDefault(f => f.Value == resid).Key?.Substring(3);
        }

        public string GetString(int id)
        {
            var name = EntryName("String", id);
            return (string)Xml("values/strings.xml").Elements("string").Single(s => (string)s.Attribute("name") == name);
        }

        internal static string EntryName(string type, int id)
        {
            return AppResource.GetNestedType(type).GetFields().FirstOrDefault(f => f.IsLiteral && (int)f.GetRawConstantValue() == id)?.Name;
        }

        internal static XElement Xml(string type, int id)
        {
            return Xml(type.ToLowerInvariant() + "/" + EntryName(type, id) + ".xml");
        }

        private static XElement Xml(string path)
        {
            using (var stream = _app.GetManifestResourceStream(path))
            {
                return XDocument.Load(stream).Root;
            }
        }

        /// <summary>
        /// An android: attribute of a resource element, with "@string/..." and "@+id/..." resolved.
        /// </summary>
        internal string Attribute(XElement element, string name)
        {
            var value = (string)element.Attribute(XName.Get(name, AndroidNamespace));
            if (value != null && value.StartsWith("@string/"))
            {
                return GetString(GetIdentifier(value.Substring(1), null, null));
            }
            return value;
        }

        internal int IdAttribute(XElement element)
        {
            var value = (string)element.Attribute(XName.Get("id", AndroidNamespace));
            return value == null ? 0 : GetIdentifier(value.Replace("@+", "").Replace("@", ""), null, null);
        }
    }
}

namespace Android.Preferences
{
    public static class PreferenceManager
    {
        public static ISharedPreferences GetDefaultSharedPreferences(Context context)
        {
            // Each call builds a new instance from the file, where Android shares one, so values
            // put on one instance are not seen by another. Because Edit returns the same instance,
            // puts show before Apply. Apply writes to the file at once, where Android writes in
            // the background.
            return new SharedPreferences(Path.Combine(Host.DataDirectory, "shared_prefs.json"));
        }

        private class SharedPreferences : Java.Lang.Object, ISharedPreferences, ISharedPreferencesEditor
        {
            private readonly string _file;
            private readonly Dictionary<string, string> _values;

            public SharedPreferences(string file)
            {
                _file = file;
                _values = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
            }

            public string GetString(string key, string defValue)
            {
                return _values.TryGetValue(key, out var value) ? value : defValue;
            }

            public ISharedPreferencesEditor Edit()
            {
                return this;
            }

            public ISharedPreferencesEditor PutString(string key, string value)
            {
                _values[key] = value;
                return this;
            }

            public void Apply()
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                File.WriteAllText(_file, JsonSerializer.Serialize(_values));
            }
        }
    }
}
