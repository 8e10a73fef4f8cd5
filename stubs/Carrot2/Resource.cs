// Stands in for Carrot2's resource lookup: reads word lists from folders and assembly resources.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Org.Carrot2.Util.Resource
{
    public interface IResourceLocator
    {
        /// <summary>The lines of the named resource, or null when this locator does not hold it.</summary>
        string[] ReadLines(string name);
    }

    public class ResourceLookup
    {
        readonly IResourceLocator[] locators;

        public ResourceLookup(params IResourceLocator[] locators)
        {
            this.locators = locators;
        }

        /// <summary>Asks the locators in order; null when none holds the resource.</summary>
        public string[] ReadLines(string name)
        {
            return locators.Select(locator => locator.ReadLines(name)).FirstOrDefault(lines => lines != null);
        }
    }

    /// <summary>
    /// A folder, relative to the working directory unless rooted; either slash separates its parts.
    /// </summary>
    public class DirLocator : IResourceLocator
    {
        readonly string folder;

        public DirLocator(string folder)
        {
            this.folder = folder.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }

        public string[] ReadLines(string name)
        {
            var path = Path.Combine(folder, name);
            return File.Exists(path) ? File.ReadAllLines(path) : null;
        }
    }

    /// <summary>Manifest resources of the assemblies whose names end with the resource's name.</summary>
    public class AssemblyLocator : IResourceLocator
    {
        readonly List<Assembly> assemblies;

        public AssemblyLocator(List<Assembly> assemblies)
        {
            this.assemblies = assemblies;
        }

        public string[] ReadLines(string name)
        {
            foreach (var assembly in assemblies)
            {
                var resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n == name || n.EndsWith("." + name));
                if (resource == null)
                    continue;
                using (var reader = new StreamReader(assembly.GetManifestResourceStream(resource)))
                    return reader.ReadToEnd().Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
            }
            return null;
        }
    }
}
