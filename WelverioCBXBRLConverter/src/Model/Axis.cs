/*
 * Represents one dimension of a hypercube as a selectable axis that owns a tree of AxisMember
 * nodes. The axis keeps its own copy of the dimension with an empty domain list, so the domains
 * are carried by the member tree instead. Filter code later copies that dimension again and fills
 * it from the selected members. HasSelectedMembers asks each top-level member, and through them
 * the whole tree, whether anything is selected.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using TaxonomyReader;

namespace Welverio.CB.XBRL_Converter.Model
{
    /// <summary>
    /// Выбранная пользователем оси - Dimension 
    /// в гиперкубе - HyperCubeBO
    /// </summary>
    public class Axis : AxisBase
    {
        /// <summary>
        /// Copy of the dimension given to the constructor, with Domains replaced by a new empty
        /// list. Reference fields such as Element and HyperCubeRef still point at the source
        /// objects.
        /// </summary>
        public readonly HycDimension Dimension;

        public string Name { get; set; }

        public string Href
        {
            get;
            set;
        }

        /// <summary>
        /// Нативные, не типизированные домены другой размерности вложенные в текущий домен
        /// </summary>
        public ObservableCollection<AxisMember> Members { get; set; }

        public Axis(HycDimension dimension)
        {
            Members = new ObservableCollection<AxisMember>();
            // Because of this copy, the source dimension's own Domains list is not referenced by
            // the axis.
            Dimension = CopyDimensionWithoutDomains(dimension);
        }

        /// <summary>
        /// Stops at the first top-level member whose subtree contains a selection. An axis with no
        /// members returns false.
        /// </summary>
        public override bool HasSelectedMembers()
        {
            bool hasSelectedMembers = false;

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

        /// <summary>
        /// Copies field by field, with Domains as a fresh empty list. GetDimension and
        /// GetHyperCubeFilter start from this copy and then add only the selected domains.
        /// </summary>
        public HycDimension CopyDimensionWithoutDomains(HycDimension dimension)
        {
            var newDimension = new HycDimension
            {
                Href = dimension.Href,
                Dimension_Label = dimension.Dimension_Label,
                Dimension_Title = dimension.Dimension_Title,
                TargetRoleRef = dimension.TargetRoleRef,
                HyperCubeRef = dimension.HyperCubeRef,
                TypedDomainRef = dimension.TypedDomainRef,
                TypedDomainRefNmsp = dimension.TypedDomainRefNmsp,
                ArcRole = dimension.ArcRole,
                IsTyped = dimension.IsTyped,
                Domains = new List<HycDomain>(),
                Element = dimension.Element,
                XSD_OfElement = dimension.XSD_OfElement,
            };

            return newDimension;
        }
    }
}
