using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using TaxonomyReader;
using TaxonomyReader.Model.BusinessObjects;
using Tests.Program;
using Xunit;

namespace Tests.TaxonomyReader
{
    /// <summary>
    /// Loads the test taxonomy as the program does, through TaxonomyLoader. The loader finds files
    /// only below "Taxonomies\&lt;version&gt;\" beside its own assembly, so each test copies the
    /// taxonomy there (into example.com\test, where the program's install puts it) under a version
    /// of its own and caches into a folder of its own.
    /// </summary>
    public class TaxonomyLoaderTests : IDisposable
    {
        private const string Label = "http://www.xbrl.org/2003/role/label";
        private const string TerseLabel = "http://www.xbrl.org/2003/role/terseLabel";

        private readonly string version = Guid.NewGuid().ToString("N");
        private readonly string taxonomyDir;
        private readonly string serializedDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly CultureInfo cultureBefore = CultureInfo.CurrentCulture;

        public TaxonomyLoaderTests()
        {
            // The program runs under the Russian culture (App.xaml.cs).
            CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
            taxonomyDir = Path.Combine(ProgramHost.Folder, "Taxonomies", version, "example.com", "test");
            Directory.CreateDirectory(taxonomyDir);
            foreach (string file in Directory.GetFiles(Path.Combine(ProgramHost.Folder, "TestData", "Taxonomy")))
            {
                File.Copy(file, Path.Combine(taxonomyDir, Path.GetFileName(file)));
            }
        }

        public void Dispose()
        {
            CultureInfo.CurrentCulture = cultureBefore;
            Directory.Delete(Path.Combine(ProgramHost.Folder, "Taxonomies", version), true);
            if (Directory.Exists(serializedDir))
            {
                Directory.Delete(serializedDir, true);
            }
        }

        private XsdBO Load()
        {
            var loader = new TaxonomyLoader(taxonomyDir, serializedDir, null, version, "Taxonomies", "");
            return loader.LoadEntireTaxonomy(Path.Combine(taxonomyDir, "entry.xsd"), true, null);
        }

        private static void AssertTaxonomy(XsdBO xsd)
        {
            var presentations = xsd.PresLink.Single().PresentationLinks;
            Assert.Equal(new[] { "http://example.com/role/Balance", "http://example.com/role/Notes" }, presentations.Select(p => p.ExtendedLinkRole));
            Assert.Equal("entry.xsd#Balance", presentations[0].Href);
            PresentationBO balance = presentations[0].Presentations.Single();
            Assert.Equal("entry.xsd#t_Balance", balance.Href);
            // Arc order 1.5 comes before 2; the prohibited arc to Loans is left out.
            Assert.Equal(new[] { "entry.xsd#t_Cash", "entry.xsd#t_Assets" }, balance.Children.Select(c => c.Href));
            Assert.Equal(new[] { TerseLabel, Label }, balance.Children.Select(c => c.PreferredLabelRole));

            HyperCubeBO cube = xsd.DefLink.Single().DefintionLinks.Single().HyperCubes.Single();
            Assert.Equal(ArcRole.All, cube.ArcRole);
            Assert.Equal(ContextElement.Scenario, cube.ContextElement);
            Assert.Equal("entry.xsd#t_Assets", cube.HypercubeDefinedOnHref);
            Assert.Equal("entry.xsd#t_Table", cube.Hypercube_Href);
            HycDimension dimension = cube.Dimensions.Single();
            Assert.Equal("dim.xsd#d_CurrencyAxis", dimension.Href);
            Assert.Equal(new[] { "dim.xsd#d_Rub", "dim.xsd#d_Usd" }, dimension.Domains.Single().ChildDomains.Select(d => d.Href));

            var cashLabels = xsd.LabLink.Single().Labels.Where(l => l.Href == "entry.xsd#t_Cash").ToDictionary(l => l.LabelRole, l => l.Label);
            Assert.Equal("Денежные средства", cashLabels[Label]);
            Assert.Equal("Деньги", cashLabels[TerseLabel]);

            CalculationBO assets = xsd.CalcLink.Single().CalculationLinks.Single().Calculations.Single();
            Assert.Equal(new[] { "entry.xsd#t_Cash", "entry.xsd#t_Loans" }, assets.Children.Select(c => c.Element_Href));

            Assert.Equal(new[] { "Баланс", "Примечания" }, xsd.RoleTypes.Select(r => r.Definition));
            ElementBO cash = xsd.Elements.Single(e => e.Id == "t_Cash");
            Assert.Equal(XsdType.MonetaryItemType, cash.Type);
            Assert.Equal(XsdPeriodType.Instant, cash.PeriodType);
            ElementBO axis = xsd.ImportedXsds.Single().Elements.Single(e => e.Name == "CurrencyAxis");
            Assert.Equal(XsdSubstitutionGroup.dimensionItem, axis.SubstitutionGroup);
        }

        [Fact]
        public void LoadsSchemasAndLinkbases()
        {
            AssertTaxonomy(Load());
        }

        [Fact]
        public void SecondLoadIsServedFromTheCacheThatTheFirstWrote()
        {
            Load();
            foreach (string file in Directory.GetFiles(taxonomyDir))
            {
                File.WriteAllText(file, "not xml");
            }

            AssertTaxonomy(Load());
        }

        [Fact]
        public void ItemTypesThatXsdTypeLacksAreReadAsTheTypeOfTheirKindOfValue()
        {
            string schemaPath = Path.Combine(taxonomyDir, "entry.xsd");
            File.WriteAllText(schemaPath, File.ReadAllText(schemaPath)
                .Replace("xbrli:monetaryItemType", "xbrli:pureItemType").Replace("xbrli:dateItemType", "xbrli:positiveIntegerItemType"));

            var elements = Load().Elements;

            Assert.Equal(XsdType.DecimalItemType, elements.Single(e => e.Name == "Cash").Type);
            // So is the base of a type that the taxonomy defines.
            Assert.Equal(XsdType.IntegerItemType, elements.Single(e => e.Name == "ReportDate").Type);
        }

        [Fact]
        public void ProhibitedArcsAndLinksOfUndeclaredRolesAreLeftOutAndDimensionDefaultsRead()
        {
            string definitionPath = Path.Combine(taxonomyDir, "def.xml");
            File.WriteAllText(definitionPath, File.ReadAllText(definitionPath)
                .Replace("xlink:to=\"Usd\" order=\"2\"", "xlink:to=\"Usd\" order=\"2\" use=\"prohibited\"")
                .Replace("</link:definitionLink>", @"<link:definitionArc xlink:arcrole=""http://xbrl.org/int/dim/arcrole/dimension-default"" xlink:from=""Axis"" xlink:to=""Rub""/>
  </link:definitionLink>
  <link:definitionLink xlink:role=""http://example.com/role/Undeclared"">
    <link:loc xlink:href=""entry.xsd#t_Cash"" xlink:label=""Cash""/>
  </link:definitionLink>"));
            string labelPath = Path.Combine(taxonomyDir, "lab.xml");
            File.WriteAllText(labelPath, File.ReadAllText(labelPath).Replace("xlink:to=\"Usd_lbl\"", "xlink:to=\"Usd_lbl\" use=\"prohibited\""));

            XsdBO xsd = Load();

            DefinitionLinkBO link = xsd.DefLink.Single().DefintionLinks.Single();
            HycDimension dimension = link.HyperCubes.Single().Dimensions.Single();
            Assert.Equal(new[] { "dim.xsd#d_Rub" }, dimension.Domains.Single().ChildDomains.Select(d => d.Href));
            HycDimension defaulted = link.DefaultDimensions.Single();
            Assert.Equal("dim.xsd#d_CurrencyAxis", defaulted.Href);
            Assert.Equal("dim.xsd#d_Rub", defaulted.Domains.Single().Href);
            var labelled = xsd.LabLink.Single().Labels.Select(l => l.Href).ToList();
            Assert.Contains("dim.xsd#d_Rub", labelled);
            Assert.DoesNotContain("dim.xsd#d_Usd", labelled);
        }

        [Fact]
        public void CalculationsInTheStandardLinkRoleNeedNoRoleRef()
        {
            string calculationPath = Path.Combine(taxonomyDir, "cal.xml");
            File.WriteAllText(calculationPath, File.ReadAllText(calculationPath)
                .Replace("xlink:role=\"http://example.com/role/Balance\"", "xlink:role=\"http://www.xbrl.org/2003/role/link\""));

            CalculationLinkBO link = Load().CalcLink.Single().CalculationLinks.Single();

            Assert.Null(link.Href);
            Assert.Equal(new[] { "entry.xsd#t_Cash", "entry.xsd#t_Loans" }, link.Calculations.Single().Children.Select(c => c.Element_Href));
        }

        [Fact]
        public void MalformedLinkbaseGivesTheReadersError()
        {
            string definitionPath = Path.Combine(taxonomyDir, "def.xml");
            File.WriteAllText(definitionPath, "<link:linkbase");

            Exception error = Assert.Throws<Exception>(() => Load());
            Assert.StartsWith("Метод ReadDefinitionLinkbase, сериализация файла ", error.Message);
            Assert.EndsWith("def.xml", error.Message);
            Assert.IsAssignableFrom<XmlException>(error.InnerException);
        }

        [Fact]
        public void MissingLinkbaseGivesFileNotFound()
        {
            File.Delete(Path.Combine(taxonomyDir, "lab.xml"));

            var error = Assert.Throws<FileNotFoundException>(() => Load());
            Assert.StartsWith("Не найден файл схемы:", error.Message);
            Assert.EndsWith("lab.xml", error.FileName);
        }
    }
}
