/*
 * A node in an axis's member tree. It holds a private copy of its HycDomain, a link back to the
 * owning Axis, an optional parent and its child members. HasSelectedMembers walks the subtree,
 * checking the node itself first. For typed members the label is also the identifier, so setting
 * Label overwrites Id. The static helpers build a domain for a new typed value and copy a domain;
 * a typed copy fills every name field and Href from DisplayName.
 */
using System.Collections.ObjectModel;
using TaxonomyReader;

namespace Welverio.CB.XBRL_Converter.Model
{
    /// <summary>
    /// Выбранный пользователем член размерности - Dimension 
    /// в движимости - Domain
    /// </summary>
    public class AxisMember : AxisBase
    {
        /// <summary>
        /// Owning axis, returned by GetAxis. HyperCubeFilter.CheckExistFactsOfTypedMember uses it
        /// to reach the dimension of the member.
        /// </summary>
        private readonly Axis _sourceAxis;

        public readonly HycDomain Domain;

        public AxisMember ParentMember { get; set; }

        public bool IsNew { get; set; }

        public bool IsGlobalRename { get; set; }

        public override string Label
        {
            get { return _label; }
            set
            {
                if (_label != value)
                {
                    _label = value;
                    // Keeps Id equal to the shown value for typed members. GetSelected matches
                    // members by Id, so a renamed typed member is looked up under its new label.
                    if(IsTyped)
                        Id = value;
                    RaisePropertyChanged("Label");
                }
            }
        }

        /// <summary>
        /// члены этого домена
        /// </summary>
        public ObservableCollection<AxisMember> Members { get; set; }

        public AxisMember(Axis source, HycDomain domain)
        {
            _sourceAxis = source;

            Domain = CopyHycDomain(domain);
            // IsTyped is set inside the constructor, so a Label given in an object initializer
            // already sees it and copies that value into Id.
            IsTyped = domain.IsTyped;
            Members = new ObservableCollection<AxisMember>();
        }

        public Axis GetAxis()
        {
            return _sourceAxis;
        }

        /// <summary>
        /// Returns true at once if this node is selected. Otherwise it returns true at the first
        /// child whose subtree has a selection, or false when there are no children.
        /// </summary>
        public override bool HasSelectedMembers()
        {
            bool hasSelectedMembers = IsSelected;

            if (hasSelectedMembers)
            {
                return hasSelectedMembers;
            }

            foreach (var member in Members)
            {
                hasSelectedMembers = member.HasSelectedMembers();

                if (hasSelectedMembers)
                {
                    break;
                }
            }

            return hasSelectedMembers;
        }


        public static HycDomain GetNewTypeHycDomain(string id)
        {
            return new HycDomain
            {
                IsTyped = true,
                DisplayName = id,
                Domain_Title = id,
                Domain_Label = id,
            };
        }

        /// <summary>
        /// ChildDomains is not copied, so the result has no children. Example: a typed domain with
        /// DisplayName "X" gives a copy whose Href, Initial_Domain_Href, Domain_Title and
        /// Domain_Label are all "X". An untyped copy takes each of these fields from the field of
        /// the same name.
        /// </summary>
        public static HycDomain CopyHycDomain(HycDomain domain)
        {
            var newDomain = new HycDomain();

            if (domain.IsTyped)
            {
                newDomain.DisplayName = domain.DisplayName;
                newDomain.Href = domain.DisplayName;
                newDomain.Initial_Domain_Href = domain.DisplayName;
                newDomain.Domain_Title = domain.DisplayName;
                newDomain.Domain_Label = domain.DisplayName;
                newDomain.ArcRole = domain.ArcRole;
                newDomain.IsTyped = domain.IsTyped;
            }
            else
            {
                newDomain.DisplayName = domain.DisplayName;
                newDomain.Href = domain.Href;
                newDomain.Initial_Domain_Href = domain.Initial_Domain_Href;
                newDomain.Domain_Title = domain.Domain_Title;
                newDomain.Domain_Label = domain.Domain_Label;
                newDomain.ArcRole = domain.ArcRole;
                newDomain.IsTyped = domain.IsTyped;
            }
            
            return newDomain;
        }
    }
}
