using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TaxonomyReader;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.ViewModel;
using Xunit;

namespace Tests.Program
{
    /// <summary>
    /// Members of a typed dimension (typed.xsd of the test taxonomy), taken into the package by
    /// the open dimensions' editor and the report tree's builder as the main view model does once
    /// the editor is saved. The editor's import command asks for its file through InputBox, a WPF
    /// window; the tests call the import beneath it (ImportTypedMembers) with the file.
    /// </summary>
    public class TypedMembersTests : ReportTests
    {
        public TypedMembersTests()
            : base("typed.xsd")
        {
        }

        private string[] TableMembers()
        {
            return package.Open(package.Builder.TreeViewItems.Single()).Children.Select(m => m.Name).ToArray();
        }

        [Fact]
        public void MembersTakenIntoThePackageOpenTheTypedTable()
        {
            package.BuildTree();
            var editor = new OpenedDimensionsViewModel(null);
            var axis = editor.Axises.Single();
            Assert.Empty(axis.Members);
            string file = Path.Combine(package.Folder, "members.txt");
            File.WriteAllLines(file, new[] { "Москва", "Казань", "москва" }, Encoding.GetEncoding(1251));

            ProgramHost.Call(editor, "ImportTypedMembers", axis, file);

            package.Builder.ModifyTypedDomainsInDefinition(editor.GetDeletedTypedMembers(), editor.GetChangedTypedMembers(), package.Package.OpenedDimensions);
            editor.UpdateDimensions();

            Assert.Equal(new[] { "Москва", "Казань" }, TableMembers());
            var table = package.Open(package.Builder.TreeViewItems.Single());
            var staff = package.Open(table, "Москва").Children.Single();
            staff.Fact.Value.Value = "12";
            var dimension = package.Package.OpenedDimensions.Single();
            Assert.True(package.Builder.ExistFactsOfRemoveTypedMember(dimension, "Москва"));
            Assert.False(package.Builder.ExistFactsOfRemoveTypedMember(dimension, "Казань"));
        }

        [Fact]
        public void DeletedAndRenamedMembersLeaveTheDefinitions()
        {
            package.BuildTree();
            var dimension = package.Package.OpenedDimensions.Single();
            dimension.Domains.AddRange(new[] { "Москва", "Казань", "Тверь" }.Select(AxisMember.GetNewTypeHycDomain));
            var axis = new OpenedDimensionsViewModel(null).Axises.Single();
            // The editor's records of a deletion and of a rename.
            var deleted = axis.CopyDimensionWithoutDomains(axis.Dimension);
            deleted.Domains.Add(AxisMember.GetNewTypeHycDomain("Казань"));
            var changed = axis.CopyDimensionWithoutDomains(axis.Dimension);
            var renamed = AxisMember.GetNewTypeHycDomain("Москва");
            renamed.DisplayName = "Москва-Сити";
            renamed.OldName = "Москва";
            changed.Domains.Add(renamed);

            package.Builder.ModifyTypedDomainsInDefinition(new List<HycDimension> { deleted }, new List<HycDimension> { changed }, package.Package.OpenedDimensions);

            Assert.Equal(new[] { "Москва-Сити", "Тверь" }, TableMembers());
        }
    }
}
