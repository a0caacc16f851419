// Stands in for the Diwen.Xbrl library (the customised build the converter was made with). Written
// from the converter's calls: the instance's footnote link with its locators, footnotes and arcs.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;

namespace Diwen.Xbrl
{
    /// <summary>
    /// The link:footnoteLink of an instance. Its collections exist once <see cref="Create"/> ran.
    /// Locators, footnotes and arcs find each other through their labels in this link.
    /// </summary>
    public class FootNoteLink
    {
        public ObservableCollection<FootNote> FootNotes { get; set; }

        public ObservableCollection<Loc> Locators { get; set; }

        public ObservableCollection<FootNoteArc> FootNoteArcs { get; set; }

        public void Create()
        {
            FootNotes = new ObservableCollection<FootNote>();
            Locators = new ObservableCollection<Loc>();
            FootNoteArcs = new ObservableCollection<FootNoteArc>();
        }
    }

    /// <summary>
    /// A link:footnote resource.
    /// </summary>
    public class FootNote
    {
        public string Label { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// The xml:lang of the footnote.
        /// </summary>
        internal string Language { get; set; } = "ru";

        [XmlIgnore]
        public FootNoteLink FootNoteLink { get; set; }

        /// <summary>
        /// The locators that arcs of the link join to this footnote.
        /// </summary>
        [XmlIgnore]
        public IEnumerable<Loc> Locs => FootNoteLink?.FootNoteArcs?.Where(a => a.Footnote_label == Label).Select(a => a.LocObj).Where(l => l != null)
            ?? Enumerable.Empty<Loc>();
    }

    /// <summary>
    /// A link:loc pointing at the fact whose id is <see cref="Id"/>.
    /// </summary>
    public class Loc
    {
        public string Id { get; set; }

        public string Label { get; set; }

        [XmlIgnore]
        public FootNoteLink FootNoteLink { get; set; }

        /// <summary>
        /// The footnotes that arcs of the link join to this locator.
        /// </summary>
        [XmlIgnore]
        public IEnumerable<FootNote> FootNotes => FootNoteLink?.FootNoteArcs?.Where(a => a.Loc_label == Label).Select(a => a.FootNoteObj).Where(f => f != null)
            ?? Enumerable.Empty<FootNote>();
    }

    /// <summary>
    /// A link:footnoteArc from a locator label to a footnote label.
    /// </summary>
    public class FootNoteArc
    {
        public string Loc_label { get; set; }

        public string Footnote_label { get; set; }

        [XmlIgnore]
        public FootNoteLink FootNoteLink { get; set; }

        [XmlIgnore]
        public Loc LocObj => FootNoteLink?.Locators?.FirstOrDefault(l => l?.Label == Loc_label);

        [XmlIgnore]
        public FootNote FootNoteObj => FootNoteLink?.FootNotes?.FirstOrDefault(f => f.Label == Footnote_label);
    }
}
