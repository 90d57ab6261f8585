// Stand-in for Mono.Android's runtime helpers and the framework's public resource ids.
using System;
using System.Collections.Generic;

namespace Android.Runtime
{
    public class JavaList<T> : List<T>
    {
    }

    public class JavaDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    /// <summary>
    /// Names the app's Resource class, through which the stand-in finds the app's resources.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }
        public bool IsApplication { get; set; }
    }

    public static class ResourceIdManager
    {
        /// <summary>
        /// Xamarin renumbers library resource ids here; the app links no library resources.
        /// </summary>
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android
{
    public sealed class Manifest
    {
        public sealed class Permission
        {
            public const string Camera = "android.permission.CAMERA";
        }
    }

    public sealed class Resource
    {
        public sealed class Id
        {
            public const int Text1 = 0x01020014;
            internal const int SearchSrcText = 0x0102040b;
        }

        public sealed class Layout
        {
            public const int SimpleListItem1 = 0x01090003;
        }
    }
}
