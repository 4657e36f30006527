// Stand-in for the installed app as Android knows it from its package: the phone reads the app's
// folder as its package (AndroidManifest.xml, Resources/, Assets/) and the app assembly's Resource
// designer for the resource ids. Layouts and the manifest name managed classes.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Android.App
{
    internal sealed class Package
    {
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        static readonly Lazy<Package> installed = new Lazy<Package>(() => new Package(XDocument.Load(Path.Combine(Folder, "AndroidManifest.xml")).Root));
        Type designer;

        internal static string Folder => AppContext.BaseDirectory;

        internal static Package Installed => installed.Value;

        internal string Name { get; }

        internal string VersionName { get; }

        internal int VersionCode { get; }

        internal string Launcher { get; }

        internal string[] Services { get; }

        Package(XElement manifest)
        {
            Name = (string)manifest.Attribute("package");
            VersionName = (string)manifest.Attribute(AndroidNs + "versionName");
            VersionCode = (int)manifest.Attribute(AndroidNs + "versionCode");
            var application = manifest.Element("application");
            Launcher = application.Elements("activity")
                .Where(activity => activity.Descendants("category").Any(category => (string)category.Attribute(AndroidNs + "name") == "android.intent.category.LAUNCHER"))
                .Select(activity => (string)activity.Attribute(AndroidNs + "name")).First();
            Services = application.Elements("service").Select(service => (string)service.Attribute(AndroidNs + "name")).ToArray();
        }

        /// <summary>The app's Resource designer, named by the launcher's assembly.</summary>
        Type Designer
        {
            get
            {
                if (designer == null)
                {
                    var assembly = ResolveClass(Launcher).Assembly;
                    designer = assembly.GetType(assembly.GetCustomAttribute<Android.Runtime.ResourceDesignerAttribute>().FullName);
                }
                return designer;
            }
        }

        /// <summary>The id of a resource of the given type ("drawable", "layout", "id"); drawables and
        /// layouts count only where their file exists.</summary>
        internal int GetIdentifier(string name, string type)
        {
            var field = Designer.GetNestedType(char.ToUpperInvariant(type[0]) + type.Substring(1))?.GetField(name);
            if (field == null || (type != "id" && FileOf(type, name) == null))
                return 0;
            return (int)field.GetValue(null);
        }

        /// <summary>The file of a drawable or layout by its id; Resources.NotFoundException otherwise.</summary>
        internal string FileOf(int id, string type)
        {
            var field = Designer.GetNestedType(char.ToUpperInvariant(type[0]) + type.Substring(1))?.GetFields()
                .FirstOrDefault(f => f.FieldType == typeof(int) && (int)f.GetValue(null) == id);
            return (field == null ? null : FileOf(type, field.Name))
                ?? throw new InvalidOperationException($"Resources.NotFoundException: {type} resource ID #0x{id:x}");
        }

        static string FileOf(string type, string name)
        {
            var folder = Path.Combine(Folder, "Resources", type);
            return Directory.Exists(folder) ? Directory.EnumerateFiles(folder, name + ".*").FirstOrDefault() : null;
        }

        /// <summary>The managed class that a manifest or layout names, loaded from the assembly named
        /// by a leading part of its namespace.</summary>
        internal static Type ResolveClass(string name)
        {
            for (var assemblyName = name; assemblyName.Contains('.');)
            {
                assemblyName = assemblyName.Substring(0, assemblyName.LastIndexOf('.'));
                try
                {
                    var type = Assembly.Load(assemblyName).GetType(name);
                    if (type != null)
                        return type;
                }
                catch (IOException)
                {
                }
            }
            throw new InvalidOperationException("ClassNotFoundException: " + name);
        }
    }
}
