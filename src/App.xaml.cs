/*
 * Lets the application load assemblies that are embedded as manifest resources. OnStartup
 * registers ResolveAssembly on the current AppDomain. When a load fails, the runtime calls
 * ResolveAssembly, which looks for a resource whose name ends in the requested simple name plus
 * ".dll" and loads it from memory.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace Mapper
{
    public partial class App : Application
    {
        private void OnStartup(object sender, StartupEventArgs e)
        {
            // The handler only covers loads that fail after this point, so anything resolved
            // before startup runs is not served from resources.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveAssembly);
        }

        private static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            Assembly executing = Assembly.GetExecutingAssembly();
            // The display name starts with the simple name before the first comma, if it has one.
            string name = args.Name.Split(',')[0] + ".dll";
            // The match is by suffix, so the first resource in manifest order that ends in
            // "Foo.dll" answers a request for "Foo, Version=…". When nothing matches, null is
            // returned and the load fails as before.
            string resourceName = executing.GetManifestResourceNames().FirstOrDefault(s => s.EndsWith(name));
            if (resourceName == null)
                return null;
            using (Stream stream = executing.GetManifestResourceStream(resourceName))
            {
                byte[] data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                return Assembly.Load(data);
            }
        }
    }
}
