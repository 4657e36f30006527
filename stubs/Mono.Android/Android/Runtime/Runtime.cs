// Stand-in for Android.Runtime (Mono.Android): the attributes that bound and generated code carries,
// and the resource id update that the app's Resource designer calls.
using System;

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    /// <summary>Names the app's Resource designer class.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName) => FullName = fullName;

        public string FullName { get; }

        public bool IsApplication { get; set; }
    }

    public static class ResourceIdManager
    {
        /// <summary>On Android this copies the app's ids into its libraries' designers; here the app's
        /// designer is the only one, so there is nothing to update.</summary>
        public static void UpdateIdValues()
        {
        }
    }
}
