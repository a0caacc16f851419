/*
 * Builds, for one hypercube and one document, a tree of Axis and AxisMember objects whose
 * selection flags come from stored filters, and turns that selection back into dimensions and
 * saved filters. BuildByDefinition creates one Axis per dimension. Each member is selected
 * according to the document's custom filter for that axis if one exists, otherwise the shared
 * default filter, and otherwise it is selected. GetDimension and GetHyperCubeFilter rebuild
 * dimension copies that hold only the selected domains. The save methods record the Ids of
 * selected members per axis and write the builder's dictionaries through FilterHelper. The custom
 * filter list is the same object that is stored in the builder's dictionaries, so changing it
 * changes what gets saved.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Welverio.CB.XBRL_Converter.Helpers;

using Telerik.Windows.Controls;
using TaxonomyReader;
using System.Threading;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using Welverio.CB.XBRL_Converter.Properties;

namespace Welverio.CB.XBRL_Converter.Model
{
    /// <summary>
    /// Фильтр гиперкуба.
    /// Содержит информацию о всех размерностях и доступные элементы для размерности.
    /// Размерность может быть или типизорованная или нетипизированная.
    /// 
    /// У фильтра имеются два хранилища для дефолтных и кастомных фильтров фильтров для размерностей.
    /// ДефолтныйФильтр - сохраняется в отдельном файле и является общим для всех, если был сохранен.
    /// Кастомный - храниться для текущего достаточнего документа 
    /// и пользователь на каждом обновлении табличек сохраняет его, после чего он будет использоваться всегда когда пользователь будет вызывать обновление.
    /// </summary>
    public class HyperCubeFilter
    {
        /// <summary>
        /// Supplies elements, labels, the stored filter dictionaries and the package paths. It is
        /// used during building, saving and the data checks.
        /// </summary>
        private readonly TreeViewTaxonomyBuilder Builder;

        /// <summary>
        /// Default filter as axis Id mapped to entries of member Id and selection. It is the
        /// builder's DefaultFilter dictionary itself, not a copy, so SaveAxisMembersAsDefault edits
        /// it in place.
        /// </summary>
        private SerializableDictionary<string, List<DomainInfo>> sourceFilter;

        /// <summary>
        /// Per-axis selections for this document. This is either the list already stored in the
        /// builder's CustomFilter under the document Id, or a new list that the save methods
        /// register later.
        /// </summary>
        private List<AxisFilter> customFilter;

        private HyperCubeBO _hyperCube;
        /// <summary>
        /// True only when the document had no stored custom filter. SaveCustomFilter clears it
        /// after adding customFilter to CustomFilter, so the list is registered once.
        /// </summary>
        private bool _needAddCustomFilter;
        /// <summary>
        /// Same guard for CustomTmpFilter. Both flags refer to one customFilter list, so after both
        /// saves the same list object sits in both dictionaries.
        /// </summary>
        private bool _needAddTmpCustomFilter;
        private string _documentId;

        public string HyperCubeId { get; set; }

        public int MaxLeafs
        {
            get
            {
                return Builder.MaxCountOfLeafs;
            }
        }

        public ObservableCollection<Axis> Axises { get; set; }

        private HyperCubeFilter()
        {
            Axises = new ObservableCollection<Axis>();
        }

        public HyperCubeFilter(TreeViewTaxonomyBuilder builder, string documentId, HyperCubeBO hyperCubeAll)
            : this()
        {
            Builder = builder;
            sourceFilter = builder.DefaultFilter;

            _documentId = documentId;
            _hyperCube = hyperCubeAll;

            List<AxisFilter> lstAxisFilter;
            // A list found for the document is reused by reference. Otherwise an empty list is
            // used and both registration flags are set.
            if (builder.CustomFilter.TryGetValue(documentId, out lstAxisFilter))
            {
                customFilter = lstAxisFilter;
            }
            else
            {
                customFilter = new List<AxisFilter>();
                _needAddCustomFilter = true;
                _needAddTmpCustomFilter = true;
            }
        }

        /// <summary>
        /// Returns null when hyperCubeAll is null or when the token is cancelled partway through.
        /// Cancellation is checked per dimension and per domain. HyperCubeId joins the role and the
        /// hypercube href with no separator.
        /// </summary>
        public static HyperCubeFilter BuildByDefinition(HyperCubeBO hyperCubeAll, TreeViewTaxonomyBuilder builder, string documentId, CancellationToken token, string definitionExtendedLinkRole)
        {
            HyperCubeFilter hyperCubeFilter = null;

            if (hyperCubeAll != null)
            {
                hyperCubeFilter = new HyperCubeFilter(builder, documentId, hyperCubeAll)
                {
                    HyperCubeId = definitionExtendedLinkRole + hyperCubeAll.Hypercube_Href
                };

                foreach (HycDimension dimension in hyperCubeAll.Dimensions)
                {
                    if (token.IsCancellationRequested)
                        return null;

                    string dimensionLabel = "";
                    ElementBO dimensionElement = null;
                    // Without a ready Element, the element is resolved by Href and the label is
                    // filled through the ref argument. Otherwise only the label is looked up.
                    if(dimension.Element == null)
                        dimensionElement = hyperCubeFilter.Builder.GetElement(dimension.Href, ref dimensionLabel, true, "", "");
                    else
                    {
                        dimensionElement = dimension.Element;
                        dimensionLabel = hyperCubeFilter.Builder.GetLabel(dimension.Href, "", dimension.XSD_OfElement);
                    }

                    Axis axis = new Axis(dimension)
                    {
                        Id = dimensionElement.Id,
                        Name = dimensionElement.Name,
                        Label = string.IsNullOrEmpty(dimensionLabel) ? dimension.Dimension_Label : dimensionLabel,
                        IsTyped = dimension.IsTyped,
                    };

                    hyperCubeFilter.Axises.Add(axis);

                    List<DomainInfo> axisFilter = null;

                    // A custom entry for this axis takes precedence over the default one. If
                    // neither exists, axisFilter stays null and every member built below is
                    // selected.
                    var customAxisFilter = hyperCubeFilter.customFilter.Find(f => f.Id == axis.Id);
                    if (customAxisFilter != null)
                        axisFilter = customAxisFilter.Members;
                    else
                    {
                        List<DomainInfo> srcFilter;
                        if (hyperCubeFilter.sourceFilter.TryGetValue(axis.Id, out srcFilter))
                        {
                            axisFilter = srcFilter;
                        }
                    }

                    // When the dimension has no domains of its own, members come from the
                    // dimension with the same Dimension_Label inside the referenced hypercube.
                    // With no HyperCubeRef, the axis gets no members.
                    if (dimension.Domains == null || dimension.Domains.Count == 0)
                    {
                        if (dimension.HyperCubeRef != null)
                        {
                            foreach (var dim in dimension.HyperCubeRef.Dimensions)
                            {
                                if (dim.Dimension_Label == axis.Dimension.Dimension_Label)
                                {
                                    foreach (var dom in dim.Domains)
                                    {
                                        if (token.IsCancellationRequested)
                                            return null;

                                        string label1 = "";
                                        ElementBO element1 = hyperCubeFilter.Builder.GetElement(dom.Href, ref label1, true, "", dom.Initial_Domain_Href);

                                        AxisMember child;

                                        // If no element is found, Id and the fallback label both
                                        // come from DisplayName. Otherwise the element Id and
                                        // Domain_Label are used.
                                        if (element1 == null)
                                            child = new AxisMember(axis, dom)
                                            {
                                                Id = dom.DisplayName,
                                                Label = string.IsNullOrEmpty(label1) ? dom.DisplayName : label1,
                                                ParentMember = null
                                            };
                                        else
                                            child = new AxisMember(axis, dom)
                                            {
                                                Id = element1.Id,
                                                Label = string.IsNullOrEmpty(label1) ? dom.Domain_Label : label1,
                                                ParentMember = null
                                            };

                                        // With a filter, a member is selected only if its Id is
                                        // listed as selected, and the same filter is passed down
                                        // to its children. Without a filter, this member and its
                                        // whole subtree are selected.
                                        if (axisFilter != null)
                                        {
                                            child.IsSelected = GetSelected(child.Id, axisFilter);

                                            axis.Members.Add(child);

                                            hyperCubeFilter.AddAxisMembers(axis, child, dom.ChildDomains, axisFilter);
                                        }
                                        else
                                        {
                                            child.IsSelected = true;

                                            axis.Members.Add(child);

                                            hyperCubeFilter.AddAxisMembers(axis, child, dom.ChildDomains, null);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // A typed dimension gives a flat list of members. Each member's Id and
                        // Label are the domain's DisplayName; there is no element lookup and no
                        // children.
                        if (dimension.IsTyped)
                        {
                            int countTmp = dimension.Domains.Count;
                            HycDomain domainTmp = null;
                            for (int i = 0; i < countTmp; i++)
                            {
                                domainTmp = dimension.Domains[i];

                                if (token.IsCancellationRequested)
                                    return null;

                                var axisMember = new AxisMember(axis, domainTmp)
                                {
                                    Id = domainTmp.DisplayName,
                                    Label = domainTmp.DisplayName
                                };

                                if (axisFilter != null)
                                {
                                    axisMember.IsSelected = GetSelected(axisMember.Id, axisFilter);
                                }
                                else
                                {
                                    axisMember.IsSelected = true;
                                }

                                axis.Members.Add(axisMember);
                            }
                        }
                        else
                        {
                            foreach (HycDomain domain in dimension.Domains)
                            {
                                if (token.IsCancellationRequested)
                                    return null;

                                string label = "";
                                ElementBO element = hyperCubeFilter.Builder.GetElement(domain.Href, ref label, true, "", domain.Initial_Domain_Href);

                                AxisMember child = new AxisMember(axis, domain)
                                {
                                    Id = element == null ? domain.DisplayName : element.Id,
                                    Label = string.IsNullOrEmpty(label) ? domain.Domain_Label : label,
                                };

                                if (axisFilter != null)
                                {
                                    // In this branch a member whose element is not found stays
                                    // selected even under a filter. Children without an element
                                    // are instead checked by DisplayName in AddAxisMembers.
                                    if (element == null)
                                    {
                                        child.IsSelected = true;
                                    }
                                    else
                                    {
                                        child.IsSelected = GetSelected(element.Id, axisFilter);
                                    }

                                    axis.Members.Add(child);

                                    hyperCubeFilter.AddAxisMembers(axis, child, domain.ChildDomains, axisFilter);
                                }
                                else
                                {
                                    child.IsSelected = true;

                                    axis.Members.Add(child);

                                    hyperCubeFilter.AddAxisMembers(axis, child, domain.ChildDomains, null);
                                }
                            }
                        }
                    }
                }
            }

            return hyperCubeFilter;
        }

        /// <summary>
        /// Получить измерение - Dimension с выбранными доменами - Domains вложенными в него.
        /// </summary>
        /// <param name="axis">Ось</param>
        public HycDimension GetDimension(Axis axis)
        {
            // Works on a new copy each call, so axis.Dimension itself gains no domains.
            HycDimension dimension = axis.CopyDimensionWithoutDomains(axis.Dimension);
            foreach (var member in axis.Members)
            {
                AddSelectedDomains(dimension, member, null);
            }

            return dimension;
        }

        /// <summary>
        /// Получить список измерений - Dimensions с доменами - Domains вложенных в них для добавления.
        /// </summary>
        public List<HycDimension> GetHyperCubeFilter()
        {
            var lst = new List<HycDimension>();

            foreach (var axis in Axises)
            {
                // заполняем только те которые нам нужны
                var dimensions = axis.CopyDimensionWithoutDomains(axis.Dimension);
                // axis.Dimension is the copy made in the Axis constructor, whose Domains starts as
                // an empty list, so an axis is left out only if that list has been set to null.
                if (axis.Dimension.Domains != null)
                {
                    foreach (var member in axis.Members)
                    {
                        AddSelectedDomains(dimensions, member, null);
                    }

                    lst.Add(dimensions);
                }
            }

            return lst;
        }

        /// <summary>
        /// Сохранить текущие настройки как настройки по умолчанию.
        /// Если файла с настройками не существовало, создаст, иначе перезапишет
        /// </summary>
        public void SaveAxisMembersAsDefault(Axis axis)
        {
            // Stores this axis's current selection as the shared default, replacing any earlier
            // entry.
            var axisFilter = GetAxisFilter(axis);

            List<DomainInfo> lstDomainInfo;
            if (sourceFilter.TryGetValue(axis.Id, out lstDomainInfo))
            {
                sourceFilter[axis.Id] = axisFilter.Members;
            }
            else
            {
                sourceFilter.Add(axis.Id, axisFilter.Members);
            }

            var dictionary = Builder.CustomFilter;

            // Removes this axis from every document's custom filter, so those documents fall back
            // to the new default the next time a filter is built.
            foreach (var list in dictionary.Values)
            {
                // Iterates over a snapshot, because removing from the list while enumerating that
                // same list would throw.
                var domainInfoToRemove = list.ToList();
                foreach (var item in domainInfoToRemove)
                {
                    if (item.Id == axis.Id)
                        list.Remove(item);                    
                }
            }


            // The custom filters are written first, then the default filter; both use the package
            // version and entry-point path.
            FilterHelper.SaveCustomFilter(dictionary, Builder.Package.Version, Builder.Package.EntryPoint.PathToXsd, Settings.Default.CustomFilterFileName);
            FilterHelper.SaveDefaultFilter(sourceFilter, Builder.Package.Version, Settings.Default.DefaultFilterFileName, Builder.Package.EntryPoint.PathToXsd);
        }

        internal bool OtherDefinitionsHaveThisAxisAndWillBeEmptyAfterFiltering(HycDimension dimension, ObservableCollection<AxisMember> members)
        {
            return Builder.OtherDefinitionsHaveThisAxisAndWillBeEmptyAfterFiltering(_hyperCube, dimension, members);
        }

        /// <summary>
        /// Lists the Ids of selected members at any depth, each with IsSelected true, and leaves
        /// out unselected ones. GetSelected treats an absent Id as unselected, so building from
        /// this filter restores the same selection.
        /// </summary>
        public AxisFilter GetAxisFilter(Axis axis)
        {
            List<DomainInfo> domainInfos = new List<DomainInfo>();
            foreach (var member in axis.Members)
            {
                AddSelectedMembers(member, domainInfos);
            }

            AxisFilter axisFilter = new AxisFilter
            {
                Id = axis.Id,
                Members = domainInfos,
            };
            return axisFilter;
        }

        public bool CheckDefaultFilterForAxis(Axis axis)
        {
            if (sourceFilter.ContainsKey(axis.Id))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Asks the builder whether facts exist for this typed member's Id in its axis's dimension.
        /// </summary>
        public bool CheckExistFactsOfTypedMember(AxisMember checkMember)
        {
            Axis axis = checkMember.GetAxis();
            return Builder.ExistFactsOfRemoveTypedMember(axis.Dimension, checkMember.Id, _hyperCube);
        }

        public void SetFilterByData()
        {
            Builder.SetFilterByData(Axises, _hyperCube);
        }

        /// <summary>
        /// For each axis, replaces the members of an existing entry or appends a new entry. The
        /// first append for a new document puts customFilter into the builder's CustomFilter. The
        /// whole dictionary is then written.
        /// </summary>
        public void SaveCustomFilter()
        {
            foreach (var axis in Axises)
            {
                var axisFilter = customFilter.Find(f => f.Id == axis.Id);
                List<DomainInfo> lstDomainInfo = null;
                if (axisFilter != null)
                {
                    lstDomainInfo = axisFilter.Members;
                }

                List<DomainInfo> domainInfos = new List<DomainInfo>();

                foreach (var member in axis.Members)
                {
                    AddSelectedMembers(member, domainInfos);
                }

                if (lstDomainInfo != null)
                {
                    axisFilter.Members = domainInfos;
                }
                else
                {
                    customFilter.Add(new AxisFilter
                    {
                        Id = axis.Id,
                        Members = domainInfos,
                    });

                    // The ContainsKey test also avoids the exception Dictionary.Add would throw if
                    // the key were already there.
                    if (_needAddCustomFilter && !Builder.CustomFilter.ContainsKey(_documentId))
                    {
                        Builder.CustomFilter.Add(_documentId, customFilter);
                        _needAddCustomFilter = false;
                    }
                }
            }

            FilterHelper.SaveCustomFilter(Builder.CustomFilter, Builder.Package.Version, Builder.Package.EntryPoint.PathToXsd, Settings.Default.CustomFilterFileName);
        }

        /// <summary>
        /// Same procedure as SaveCustomFilter, but it registers the list in CustomTmpFilter and
        /// writes the temporary file. It updates the same customFilter list.
        /// </summary>
        public void SaveTmpCustomFilter()
        {
            foreach (var axis in Axises)
            {
                var axisFilter = customFilter.Find(f => f.Id == axis.Id);
                List<DomainInfo> lstDomainInfo = null;
                if (axisFilter != null)
                {
                    lstDomainInfo = axisFilter.Members;
                }

                List<DomainInfo> domainInfos = new List<DomainInfo>();

                foreach (var member in axis.Members)
                {
                    AddSelectedMembers(member, domainInfos);
                }

                if (lstDomainInfo != null)
                {
                    axisFilter.Members = domainInfos;
                }
                else
                {
                    customFilter.Add(new AxisFilter
                    {
                        Id = axis.Id,
                        Members = domainInfos,
                    });

                    if (_needAddTmpCustomFilter && !Builder.CustomTmpFilter.ContainsKey(_documentId))
                    {
                        Builder.CustomTmpFilter.Add(_documentId, customFilter);
                        _needAddTmpCustomFilter = false;
                    }
                }
            }

            FilterHelper.SaveCustomFilter(Builder.CustomTmpFilter, Builder.Package.Version, Builder.Package.EntryPoint.PathToXsd, Settings.Default.CustomTmpFilterFileName);
        }

        /// <summary>
        /// Рекурсивно добаляет дочерние члены объекту.
        /// </summary>
        private void AddAxisMembers(Axis source, AxisMember member, List<HycDomain> DomainList, List<DomainInfo> axisFilter = null)
        {
            if (member == null)
            {
                throw new ArgumentNullException("member");
            }

            if (DomainList == null || DomainList.Count == 0)
            {
                return;
            }

            foreach (var childDomain in DomainList)
            {
                string label = string.Empty;
                var element = Builder.GetElement(childDomain.Href, ref label, true, "", childDomain.Initial_Domain_Href);

                AxisMember child = new AxisMember(source, childDomain)
                {
                    Id = element == null ? childDomain.DisplayName : element.Id,
                    Label = (string.IsNullOrEmpty(label) ? childDomain.Domain_Label : label),
                    ParentMember = member
                };

                if (axisFilter != null)
                {
                    child.IsSelected = GetSelected(child.Id, axisFilter);
                }
                else
                {
                    child.IsSelected = true;
                }

                member.Members.Add(child);

                AddAxisMembers(source, child, childDomain.ChildDomains, axisFilter);
            }
        }

        /// <summary>
        /// For each typed axis, brings the members in line with the domains of the dimension in
        /// hcAll that has the same Href. Members are matched by Label against DisplayName. Example:
        /// members [a, b] and domains [b, c] end as [b, c], with c's selection taken from the
        /// custom filter, then the default filter, and otherwise selected.
        /// </summary>
        internal void RefreshTypedAxises(HyperCubeBO hcAll)
        {
            foreach (var axis in Axises)
            {
                if (axis.IsTyped)
                {
                    List<DomainInfo> lstDomainInfo = null;
                    var axisFilter = customFilter.Find(f => f.Id == axis.Id);
                    if (axisFilter != null)
                    {
                        lstDomainInfo = axisFilter.Members;
                    }
                    else
                    {
                        List<DomainInfo> srcFilter;
                        if (sourceFilter.TryGetValue(axis.Id, out srcFilter))
                        {
                            lstDomainInfo = srcFilter;
                        }
                    }

                    var dim = hcAll.Dimensions.FirstOrDefault(d => d.Href == axis.Dimension.Href);

                    foreach (var dom in dim.Domains)
                    {
                        var mem = axis.Members.FirstOrDefault(m => m.Label == dom.DisplayName);
                        if (mem == null)
                        {
                            var axisMember = new AxisMember(axis, dom)
                            {
                                Id = dom.DisplayName,
                                Label = dom.DisplayName
                            };

                            if (lstDomainInfo != null)
                            {
                                axisMember.IsSelected = GetSelected(axisMember.Id, lstDomainInfo);
                            }
                            else
                            {
                                axisMember.IsSelected = true;
                            }

                            axis.Members.Add(axisMember);
                        }
                    }


                    // Removals are gathered first, because changing a collection while enumerating
                    // it throws.
                    var lstRem = new List<AxisMember>();
                    foreach (var mem in axis.Members)
                    {
                        var dom = dim.Domains.FirstOrDefault(d => d.DisplayName == mem.Label);

                        if (dom == null)
                        {
                            lstRem.Add(mem);
                        }
                    }

                    foreach (var mem in lstRem)
                    {
                        axis.Members.Remove(mem);
                    }
                }
            }
        }

        /// <summary>
        /// A selected member becomes a HycDomain under parentDomain, or at the top of the dimension
        /// when there is no parent. An unselected member is skipped, but its children are still
        /// visited with the same parent. Example: A selected, B not, C selected under B gives A
        /// with child C.
        /// </summary>
        private void AddSelectedDomains(HycDimension dimension, AxisMember member, HycDomain parentDomain)
        {
            HycDomain hycDomain = null;

            if (member.IsSelected)
            {
                if (member.IsTyped)
                {
                    // A typed domain carries only the member's current Label as its DisplayName.
                    hycDomain = new HycDomain
                    {
                        DisplayName = member.Label,
                    };
                }
                else
                {
                    hycDomain = AxisMember.CopyHycDomain(member.Domain);
                    // DisplayName is replaced with Domain_Label, so the output shows the domain
                    // label rather than the copied DisplayName.
                    hycDomain.DisplayName = member.Domain.Domain_Label;
                }
                hycDomain.IsSelected = member.IsSelected;
                hycDomain.IsTyped = member.IsTyped;

                if (parentDomain != null)
                {
                    if (parentDomain.ChildDomains == null)
                    {
                        parentDomain.ChildDomains = new List<HycDomain>();
                    }
                    parentDomain.ChildDomains.Add(hycDomain);
                }
                else
                {
                    dimension.Domains.Add(hycDomain);
                }

                foreach (var m in member.Members)
                {
                    AddSelectedDomains(dimension, m, hycDomain);
                }
            }
            else
            {
                foreach (var m in member.Members)
                {
                    AddSelectedDomains(dimension, m, parentDomain);
                }
            }
        }

        /// <summary>
        /// A null filter gives true, a listed Id gives its stored flag, and an absent Id gives
        /// false. Example: with a filter holding only {"m1", true}, "m1" is true and "m2" is false.
        /// </summary>
        private static bool GetSelected(string memberId, List<DomainInfo> axisFilter)
        {
            bool isSelected = true;

            if (axisFilter != null)
            {
                var item = axisFilter.Find(d => d.Id == memberId);

                if (item != null)
                {
                    isSelected = item.IsSelected;
                }
                else
                {
                    isSelected = false;
                }
            }

            return isSelected;
        }

        /// <summary>
        /// Preorder walk that adds each selected member before visiting its children. Children of
        /// unselected members are still visited.
        /// </summary>
        private void AddSelectedMembers(AxisMember member, List<DomainInfo> list)
        {
            if (member.IsSelected)
            {
                list.Add(new DomainInfo { Id = member.Id, IsSelected = member.IsSelected });
            }

            foreach (var child in member.Members)
            {
                AddSelectedMembers(child, list);
            }
        }
    }
}
