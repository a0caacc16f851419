using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using TaxonomyReader;

namespace TaxonomyDump
{
    /// <summary>
    /// Loads an entry-point schema as the program's taxonomy update does and prints what was read:
    /// roles, presentation trees with labels, and hypercubes with their dimensions and members.
    /// The loader finds files only below "Taxonomies\&lt;version&gt;\" beside its own assembly,
    /// so the schema must lie there; the version is the folder after "Taxonomies".
    /// </summary>
    internal static class Program
    {
        private const string StandardLabel = "http://www.xbrl.org/2003/role/label";
        private static readonly Dictionary<string, string> Labels = new Dictionary<string, string>();

        private static int Main(string[] args)
        {
            string entryPath = args.Length == 1 ? Path.GetFullPath(args[0]) : "";
            List<string> parts = entryPath.Split('/', '\\').ToList();
            int index = parts.LastIndexOf("Taxonomies");
            // At least a version folder and a file must follow "Taxonomies"; a missing or extra
            // argument leaves an empty path, which has no "Taxonomies" part and ends here.
            if (index < 0 || index + 2 >= parts.Count)
            {
                Console.Error.WriteLine("usage: TaxonomyDump <folder of TaxonomyReader.dll>/Taxonomies/<version>/<entry point>.xsd");
                return 2;
            }
            // The program reads taxonomies under the Russian culture (App.xaml.cs).
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
            string version = parts[index + 1];
            // Rejoins the path up to the version folder, e.g. "C:/x/Taxonomies/5.2" from
            // "C:\x\Taxonomies\5.2\ep.xsd"; its parent, the Taxonomies folder, is the loader's
            // root.
            string xbrlDirPath = string.Join("/", parts.Take(index + 2));
            // Serialized data is kept per version beside the executable.
            string serializedDirPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Serialized", version);

            var loader = new TaxonomyLoader(Path.GetDirectoryName(xbrlDirPath), serializedDirPath, null, version, "Taxonomies", "");
            XsdBO entry = loader.LoadEntireTaxonomy(entryPath, true, null);

            List<XsdBO> schemas = new List<XsdBO>();
            Collect(entry, schemas);
            foreach (LabelBO label in schemas.Where(x => x.LabLink != null).SelectMany(x => x.LabLink).SelectMany(l => l.Labels))
            {
                // The key is href, a space, then role; a later label with the same href and role
                // replaces the earlier one.
                Labels[label.Href + " " + label.LabelRole] = label.Label;
            }
            Console.WriteLine("Schemas: " + string.Join(", ", schemas.Select(x => x.XsdName + " (" + x.TargetNamespace + ")")));
            Console.WriteLine("Roles:");
            foreach (RoleTypeBO role in schemas.SelectMany(x => x.RoleTypes))
            {
                Console.WriteLine("  " + role.RoleURI + "  " + role.Definition);
            }
            foreach (PresentationLinkBO link in schemas.Where(x => x.PresLink != null).SelectMany(x => x.PresLink).SelectMany(p => p.PresentationLinks))
            {
                Console.WriteLine("Presentation " + link.ExtendedLinkRole);
                PrintPresentations(link.Presentations, "  ");
            }
            foreach (DefinitionLinkBO link in schemas.Where(x => x.DefLink != null).SelectMany(x => x.DefLink).SelectMany(d => d.DefintionLinks))
            {
                foreach (HyperCubeBO cube in link.HyperCubes)
                {
                    Console.WriteLine("Hypercube " + Label(cube.Hypercube_Href, StandardLabel) + " (" + cube.ArcRole + ", " + cube.ContextElement + ") on "
                        + Label(cube.HypercubeDefinedOnHref, StandardLabel) + " in " + link.ExtendedLinkRole);
                    foreach (HycDimension dimension in cube.Dimensions)
                    {
                        Console.WriteLine("  Dimension " + Label(dimension.Href, StandardLabel));
                        PrintDomains(dimension.Domains, "    ");
                    }
                }
            }
            return 0;
        }

        private static void Collect(XsdBO xsd, List<XsdBO> schemas)
        {
            // Skips a schema already in the list, so one imported by several schemas appears once
            // and import cycles end instead of recursing forever.
            if (schemas.Contains(xsd))
                return;
            schemas.Add(xsd);
            // A null import list is treated as empty, as are null child lists when printing
            // presentations and domains.
            foreach (XsdBO imported in xsd.ImportedXsds ?? new List<XsdBO>())
            {
                Collect(imported, schemas);
            }
        }

        /// <summary>
        /// The label of href in role, else its standard label, else href itself.
        /// </summary>
        private static string Label(string href, string role)
        {
            string label;
            // A missing or null preferred role yields a key with no match, so the standard label
            // is used, then href.
            return Labels.TryGetValue(href + " " + role, out label) || Labels.TryGetValue(href + " " + StandardLabel, out label) ? label : href;
        }

        private static void PrintPresentations(List<PresentationBO> presentations, string indent)
        {
            foreach (PresentationBO presentation in presentations ?? new List<PresentationBO>())
            {
                Console.WriteLine(indent + Label(presentation.Href, presentation.PreferredLabelRole));
                PrintPresentations(presentation.Children, indent + "  ");
            }
        }

        private static void PrintDomains(List<HycDomain> domains, string indent)
        {
            foreach (HycDomain domain in domains ?? new List<HycDomain>())
            {
                Console.WriteLine(indent + Label(domain.Href, StandardLabel));
                PrintDomains(domain.ChildDomains, indent + "  ");
            }
        }
    }
}
