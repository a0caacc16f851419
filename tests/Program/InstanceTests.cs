using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Diwen.Xbrl;
using TaxonomyReaderApp;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using Xunit;

namespace Tests.Program
{
    /// <summary>
    /// The XBRL instance of an open package: values entered in the report tree, written by
    /// InstanceCreator as the package's save writes it, and decimals set for a report as the
    /// decimals dialog sets them.
    /// </summary>
    public class InstanceTests : ReportTests
    {
        private static readonly XNamespace Xbrli = "http://www.xbrl.org/2003/instance";
        private static readonly XNamespace T = "http://example.com/test";

        private readonly ObservableCollection<TreeViewItem> reports, notes;
        private readonly FactValue rubAssets, usdAssets, note;

        public InstanceTests()
            : base(rub: true)
        {
            package.BuildTree();
            reports = package.Main.GridTreeView;
            var domain = package.Expand(package.Open(reports[0]).Children.Single());
            rubAssets = package.Expand(domain.Children[0]).Children.Single().Fact;
            usdAssets = package.Expand(domain.Children[1]).Children.Single().Fact;
            notes = package.Open(reports[1]).Children;
            note = notes[0].Fact;
        }

        [Fact]
        public void SavedInstanceHoldsTheEnteredFactsWithTheirContextsAndUnits()
        {
            // As the value editor gives a number under the program's Russian culture.
            rubAssets.Value.Value = "1234,5";
            note.Value.Value = "Пояснение";
            usdAssets.Value.Value = "5";
            usdAssets.Value.Value = "";

            var b = package.Builder;
            string name = new InstanceCreator(reports, b.Facts, b.FactValueObjects, b.Taxonomy, b).SaveInstance(package.Package, false);

            Assert.Equal("XBRL_1027700000001_entry_20201231.xml", name);
            var root = XDocument.Load(Path.Combine(package.Folder, name)).Root;
            XElement Context(XElement fact) => root.Elements(Xbrli + "context").Single(c => (string)c.Attribute("id") == (string)fact.Attribute("contextRef"));
            var assets = root.Element(T + "Assets");
            Assert.Equal("1234.5", assets.Value);
            Assert.Equal("0", (string)assets.Attribute("decimals"));
            Assert.Equal("iso4217:RUB", root.Elements(Xbrli + "unit").Single(u => (string)u.Attribute("id") == (string)assets.Attribute("unitRef")).Value);
            Assert.Equal("2020-12-31", Context(assets).Descendants(Xbrli + "instant").Single().Value);
            Assert.EndsWith(":Rub", Context(assets).Descendants().Single(e => e.Name.LocalName == "explicitMember").Value);
            Assert.Equal("1027700000001", Context(assets).Descendants(Xbrli + "identifier").Single().Value);
            var noteFact = root.Element(T + "Note");
            Assert.Null(noteFact.Attribute("unitRef"));
            Assert.Equal("2020-01-01", Context(noteFact).Descendants(Xbrli + "startDate").Single().Value);
            // The cleared value and its context are left out, and only the used unit is written.
            Assert.Equal(2, root.Elements().Count(e => e.Attribute("contextRef") != null));
            Assert.Equal(2, root.Elements(Xbrli + "context").Count());
            Assert.Single(root.Elements(Xbrli + "unit"));
        }

        [Fact]
        public void DatesAreSavedAsXmlSchemaDatesAndDateTimes()
        {
            // As the date and date-time editors give them.
            notes[2].Fact.Value.Value = new DateTime(2021, 3, 31);
            notes[3].Fact.Value.Value = new DateTime(2021, 3, 31, 10, 15, 0);

            var facts = package.Package.XBRLInstance.Facts;
            Assert.Equal("2021-03-31", facts.Single(f => f.ElementName == "ReportDate").Value);
            Assert.Equal("2021-03-31T10:15:00", facts.Single(f => f.ElementName == "SignedAt").Value);
        }

        [Fact]
        public void DecimalsSetForTheReportGoToItsNumericFacts()
        {
            rubAssets.Value.Value = "2000";
            note.Value.Value = "Пояснение";

            // As the decimals dialog sets them for the whole report: precision, then decimals.
            package.Builder.SetDecimalOrPrecisionToFacts(package.Package.XBRLInstance.Facts.ToList(), false, "4");
            package.Builder.SetDecimalOrPrecisionToFacts(package.Package.XBRLInstance.Facts.ToList(), true, "2");

            var assets = package.Package.XBRLInstance.Facts.Single(f => f.ElementName == "Assets");
            Assert.Equal("2", assets.Decimals);
            Assert.Null(assets.Precision);
            Assert.Equal(2, rubAssets.FormatValue);
            Assert.Null(package.Package.XBRLInstance.Facts.Single(f => f.ElementName == "Note").Decimals);
        }

        [Fact]
        public void UnitsRepeatedInThePackageAreHeldOnceInTheInstance()
        {
            // The unit dialog adds the currencies of Config\currency.txt to the full list
            // unchecked and moves units by measure, so a measure can reach the package twice.
            package.Package.Units.Add(new Unit("RUR", "iso4217:RUB"));

            Assert.Equal("RUB", InstanceCreator.CreateEmptyInstance(package.Package).Units.Single().Id);
        }
    }
}
