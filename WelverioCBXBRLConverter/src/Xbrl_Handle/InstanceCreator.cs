/*
 * Builds and saves XBRL instances held in a package model. SaveInstance drops facts with empty
 * values and any contexts left without facts. It aligns every context's entity identifier with the
 * instance entity, trims footnote locators and arcs whose ids match no fact, writes the file, then
 * detaches removed facts and contexts from the value objects in FactsValuesObjects. Static helpers
 * create an empty instance, add facts while registering namespaces on demand, build a context from
 * a value object's period and its parent's axis/member key path, and pick contexts and facts for a
 * reporting period.
 */
using Diwen.Xbrl;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using TaxonomyReader;
using TaxonomyReaderApp;

namespace Welverio.CB.XBRL_Converter.Xbrl_Handle
{
    /// <summary>
    /// Instance members work on the collections and builder passed to the constructor; the static
    /// helpers take everything they need as arguments.
    /// </summary>
    public class InstanceCreator : GalaSoft.MvvmLight.ViewModelBase
    {
        private ObservableCollection<TreeViewItem> TreeViewItems { get; set; }
        /// <summary>
        /// Словарь, у которых ключ - айди
        /// </summary>
        private Dictionary<string, ValueClass> FactsValuesObjects { get; set; }
        /// <summary>
        /// Словарь, у которых ключ - айди
        /// </summary>
        private Dictionary<string, FactValue> Facts { get; set; }

        private XsdBO Taxonomy { get; set; }

        private TreeViewTaxonomyBuilder Builder { get; set; }

        /// <summary>
        /// Переменная, хранящая информацию об инстансе
        /// </summary>
        public Instance Instance { get; set; }

        /// <summary>
        /// Stores the caller's dictionaries by reference, so SaveInstance's changes to ValueClass
        /// objects are seen by whoever else holds them.
        /// </summary>
        public InstanceCreator(ObservableCollection<TreeViewItem> treeViewItems, Dictionary<string, FactValue> factItems, Dictionary<string, ValueClass> factValueItems, XsdBO taxonomy, TreeViewTaxonomyBuilder builder)
        {
            TreeViewItems = treeViewItems;
            FactsValuesObjects = factValueItems;
            Facts = factItems;
            Taxonomy = taxonomy;
            Builder = builder;
        }

        /// <summary>
        /// Полный путь до файла инстанса
        /// </summary>
        /// <param name="isTemp"></param>
        /// <returns></returns>
        public static string GetFilePath(PackageModel package, bool isTemp)
        {
            // The name joins the OGRN, the entry point's xsd file name with every ".xsd"
            // occurrence removed, and the current period's end date as yyyyMMdd, plus "_Temp" for
            // a temporary save, e.g. XBRL_{ogrn}_{form}_{yyyyMMdd}_Temp.xml.
            return Path.Combine(package.PathForPackage, $"XBRL_{package.OgrnValue}_{Path.GetFileName(package.EntryPoint.PathToXsd).Replace(".xsd", "")}_{package.CurrentContextPeriod.EndDate.ToString("yyyyMMdd")}{((isTemp == true) ? "_Temp" : "")}.xml");
        }

        public string SaveInstance(PackageModel package, bool saveInTemp)
        {
            var filePath = GetFilePath(package, saveInTemp);

            // Snapshot taken with ToList before any removal, because the loop below edits the same
            // Facts collection and the list is reused after the file is written.
            var factsWithoutValue = package.XBRLInstance.Facts.Where(f => string.IsNullOrEmpty(f.Value)).ToList();

            // The entity is replaced when it is missing or its identifier differs from the package
            // OGRN; the context loop further down then copies this identifier onto every context.
            if ((package.XBRLInstance.Entity == null) || (!package.XBRLInstance.Entity.Identifier.Value.Equals(package.OgrnValue)))
            {
                package.XBRLInstance.Entity = GetNewEntity(package.OgrnValue);
            }


            foreach (var fact in factsWithoutValue)// 1. Убрали все факты без значений
            {
                // Removes by the position of the first match found by IndexOf.
                var i = package.XBRLInstance.Facts.IndexOf(fact);
                package.XBRLInstance.Facts.RemoveAt(i);

                var cont = fact.Context;
                // A context is removed only once no remaining fact refers to it, so contexts
                // shared with valued facts survive.
                if (package.XBRLInstance.Facts.Where(f => f.Context == cont).ToList().Count() == 0)
                {
                    package.XBRLInstance.Contexts.Remove(cont);
                }
            }


            // Unit filling happens only on a final save; temporary saves skip it.
            if (!saveInTemp)
            {
                // Заполнение мер для фактов, которые они и не содержат (заполнить в памяти полностью
                foreach (var u in package.XBRLInstance.Units.Except(package.XBRLInstance.Facts.Select(f => f.Unit)).ToList())
                {
                    // Dispatcher.Invoke runs the call on the UI thread and blocks until it
                    // returns.
                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        package.ListUnits.UnitsGo(u, false, false);
                    }));
                }


                // Заполнить для каждого нового факта юнит, если его нет.
                if (Builder != null)
                {
                    // Builder facts whose value has no unit get the package unit whose Measure
                    // equals the builder's default; FirstOrDefault leaves the unit null when no
                    // package unit matches.
                    foreach (var v in Builder.Facts)
                    {
                        if (v.Value != null && v.Value.Unit == null)
                            v.Value.Unit = package.Units.FirstOrDefault(x => x.Measure == Builder.DefaultUnit.Measure);
                    }
                }

            }

            // Контексты без фактов-------------------
            var emptyContext = package.XBRLInstance.Contexts.Except(package.XBRLInstance.Facts.Select(f => f.Context)).ToList();

            // Value objects that point at a context about to be removed are cleared first, so none
            // keep a reference to a context no longer in the instance.
            foreach (var item3 in FactsValuesObjects.Where(f => emptyContext.Contains(f.Value.Context)).ToList())
            {
                item3.Value.Context = null;
            }

            // Iterates a copy because the loop removes from Contexts.
            foreach (var c in emptyContext.ToList())
            {
                package.XBRLInstance.Contexts.Remove(c);
            }

            // Корректировка инстанса. 1. Контексты должны содерждать OGRN из инстанса. Если не равны - изменить. Теперь изменится и сущность 

            for (int i = 0; i < package.XBRLInstance.Contexts.Count; i++)
            {
                package.XBRLInstance.Contexts[i].Entity.Identifier.Value = package.XBRLInstance.Entity.Identifier.Value;
            }


            // Теперь надо почистить файлнотинклинк, потому что он мог остаться после тестов
            if (package.XBRLInstance.FootNoteLinkObj != null)
            {
                // Ids of locators that match no fact id; a null locator contributes a null id.
                var mId = package.XBRLInstance.FootNoteLinkObj.Locators.Select(f => f?.Id).Except(package.XBRLInstance.Facts.Select(f1 => f1.Id)).ToList();
                var mLoc = package.XBRLInstance.FootNoteLinkObj.Locators.Where(f => mId.Contains(f?.Id)).ToList();
                // Arcs are selected by matching their Loc_label against the labels of the locators
                // chosen for removal, before any locator is removed.
                var mArcs = package.XBRLInstance.FootNoteLinkObj.FootNoteArcs.Where(f => mLoc.Select(f1 => f1?.Label).Contains(f.Loc_label)).ToList();

                foreach (var l in mLoc)
                {
                    package.XBRLInstance.FootNoteLinkObj.Locators.Remove(l);
                }

                foreach (var a in mArcs)
                {
                    package.XBRLInstance.FootNoteLinkObj.FootNoteArcs.Remove(a);
                }
            }

            package.XBRLInstance.ToFile(filePath);
            // Удалить из словаря фактов-значений (FactValueItems) факты, которые я удалил в модели
            foreach (var factToRemove in factsWithoutValue)
            {
                // After the file is written, value objects bound to a removed fact lose both their
                // fact and context.
                foreach (var vc in FactsValuesObjects.Where(vc => vc.Value.FactFromInstance == factToRemove).ToList())
                {
                    // Clears the context from every other value object that shares it, but only when
                    // the removed fact's context has itself been dropped from the instance.
                    foreach (var vc1 in FactsValuesObjects.Where(vc1 => vc1.Value.Context == vc.Value.Context && !package.XBRLInstance.Contexts.Contains(vc.Value.Context)).ToList())
                    {
                        vc1.Value.Context = null;
                    }
                    // vc's own context is nulled only after the inner loop, whose filter reads
                    // vc.Value.Context; reversing the order would make that filter match nothing
                    // useful.
                    vc.Value.FactFromInstance = null;
                    vc.Value.Context = null;
                }
            }

            // Only the file name, without its directory, is returned.
            var fileNameForUndo = new FileInfo(filePath).Name;
            return fileNameForUndo;
        }


        public static Instance CreateEmptyInstance(PackageModel pack)
        {
            Instance instance = new Instance { CheckExplicitMemberDomainExists = true };

            // Backslashes become slashes and "http:/" is prefixed, e.g. a path a\b\c.xsd gives
            // "http:/a/b/c.xsd"; if EntryPoint is null the null-conditional yields null and the
            // reference is just "http:/".
            var tempSchemaRef = "http:/" + pack.EntryPoint?.PathToXsd.Replace("\\", "/");

            instance.SchemaReference = new SchemaReference("simple", tempSchemaRef);

            // The entity is built from the package OGRN, the same way SaveInstance rebuilds it.
            instance.Entity = GetNewEntity(pack.OgrnValue);

            foreach (var unit in pack.Units)
            {
                // The lookup uses unit.Measure, so a package unit is added only when the
                // instance's Units collection does not already report that measure as contained.
                if (!instance.Units.Contains(unit.Measure))
                {
                    instance.Units.Add(unit);
                }
            }
            return instance;
        }

        /// <summary>
        /// Получить сущность
        /// </summary>
        /// <param name="identifierValue"></param>
        /// <returns></returns>
        public static Entity GetNewEntity(string identifierValue)
        {
            // The identifier scheme is a fixed constant; only the identifier value varies.
            return new Entity("http://www.cbr.ru", identifierValue);
        }

        /// <summary>
        /// Добавление нового факта.
        /// </summary>
        /// <param name="instance">инстанс</param>
        /// <param name="item">Факт из дерева</param>
        /// <param name="isAdditional">isAdditional равно true, если факт элемента со строки</param>
        /// <param name="value">Значение</param>
        /// <param name="itemContext">Контекст</param>
        /// <param name="decimalVal">Для чекбокса МОДУЛЯ decimal соответствует максимальному кол-ву цифр после запятой</param>
        /// <param name="precisionVal">Точность значения факта</param>
        /// <returns></returns>
        public static Diwen.Xbrl.Fact AddFact(Instance instance, FactValue item, bool isAdditional, string value, Context itemContext, string decimalVal, string precisionVal, TreeViewTaxonomyBuilder builder, string unitRef)
        {
            // Registers the fact's namespace prefix the first time it is used, resolving the full
            // namespace through the builder.
            if (!instance.Namespaces.HasNamespace(item.NamespacePrefix))
            {
                instance.Namespaces.AddNamespace(item.NamespacePrefix, builder.GetFullNmspByPrefix(item.NamespacePrefix));
            }
            // The concept name is "prefix:NameForInstance", and the locator id comes from
            // AdditionalValue when isAdditional is true, otherwise from Value.
            return instance.AddFact(itemContext, $"{item.NamespacePrefix}:{item.NameForInstance}", unitRef, decimalVal, precisionVal, value,
                                    ((isAdditional) ? item.AdditionalValue.LocatorId : item.Value.LocatorId));
        }

        /// <summary>
        /// Same on-demand namespace registration as AddFact, for callers that only need the prefix
        /// declared.
        /// </summary>
        public static void CheckIfNecessaryAddNamespace(Diwen.Xbrl.Instance instance, string prefix, TreeViewTaxonomyBuilder builder)
        {
            if (!instance.Namespaces.HasNamespace(prefix))
            {
                instance.Namespaces.AddNamespace(prefix, builder.GetFullNmspByPrefix(prefix));
            }
        }

        /// <summary>
        /// Контекст, созданный из даты и ссылки Scenario / Segment на Axis:Member
        /// </summary>
        /// <returns></returns>
        public static Context GetContext(ValueClass item, MainViewModel parentModel)
        {
            // Without a parent model, package or parent fact there is nothing to build, so null is
            // returned.
            if (parentModel == null || parentModel.Package == null || item.FirstParentFact == null)
                return null;

            var fact = item.FirstParentFact;

            var dates = item.GetPeriod();
            Period contextPeriod = null;


            // The period comes from GetPeriod: one date gives an instant, two give a start/end
            // duration, and null or any other count gives no context.
            if (dates == null)
            {
                return null;
            }
            else if (dates.Length == 1)
            {
                contextPeriod = new Period(dates[0]);
            }
            else if (dates.Length == 2)
            {
                contextPeriod = new Period(dates[0], dates[1]);
            }
            else
            {
                return null;
            }


            Context context = new Context
            {
                Period = contextPeriod
            };

            // Only line items carry dimensional members; any other fact gets a plain entity with
            // the package OGRN.
            if (fact.IsLineItem)
            {
                if (fact.ContextElement == ContextElement.Scenario)
                {
                    var newScen = new Scenario(parentModel.Package.XBRLInstance);

                    // Passing null for the segment makes the helper fill only the scenario.
                    AddMemberToScenarioOrSegment(fact, newScen, null, parentModel.Package.XBRLInstance, parentModel.Builder);

                    context.Entity = GetNewEntity(parentModel.Package.OgrnValue);

                    // The scenario is attached only when at least one explicit or typed member was
                    // added, so no empty scenario is emitted.
                    if (newScen.ExplicitMembers.Count != 0 || newScen.TypedMembers.Count != 0)
                    {
                        context.Scenario = newScen;
                    }
                }
                else if (fact.ContextElement == ContextElement.Segment)
                {
                    var newSegment = new Segment(parentModel.Package.XBRLInstance);
                    // Passing null for the scenario makes the helper fill only the segment.
                    AddMemberToScenarioOrSegment(fact, null, newSegment, parentModel.Package.XBRLInstance, parentModel.Builder);

                    // The segment lives inside the entity, so a non-empty segment needs its own
                    // entity instance; otherwise a plain entity is used.
                    if (newSegment.ExplicitMembers.Count != 0 || newSegment.TypedMembers.Count != 0)
                    {
                        Entity entityWithSegment = GetNewEntity(parentModel.Package.OgrnValue);
                        entityWithSegment.Segment = newSegment;
                        context.Entity = entityWithSegment;
                    }
                    else
                    {
                        context.Entity = GetNewEntity(parentModel.Package.OgrnValue);
                    }
                }
            }
            else
            {
                context.Entity = GetNewEntity(parentModel.Package.OgrnValue);
            }

            // The object returned by Contexts.Add, not the local one, is what the caller receives.
            context = parentModel.Package.XBRLInstance.Contexts.Add(context);

            return context;
        }

        /// <summary>
        /// Функция добавления неявных Member'ов в инстанс
        /// </summary>
        /// <param name="item"></param>
        /// <param name="scenario"></param>
        /// <param name="segment"></param>
        /// <param name="instance"></param>
        private static void AddMemberToScenarioOrSegment(FactValue item, Scenario scenario, Segment segment,
                                                  Instance instance, TreeViewTaxonomyBuilder builder)
        {
            // KeyPath is split into axis segments, and the loop bound skips the last piece, e.g.
            // three pieces A, B, C yield members for A and B only.
            string[] axisesAndMembers = item.KeyPath.Split(TreeViewItem.DELIMITER_BETWEEN_AXISES_WITH_MEMBERS);

            for (int i = 0; i < axisesAndMembers.Count() - 1; i++)
            {
                // Each segment holds the axis, the member, and optionally a third part marking a
                // typed member.
                string[] axisAndMembers = axisesAndMembers[i].Split(TreeViewItem.DELIMITER_BETWEEN_AXIS_AND_MEMBER);
                // The axis prefix is the text before the first namespace/name delimiter.
                string aName = axisAndMembers[0].Split(TreeViewItem.DELIMITER_BETWEEN_NMSP_AND_NAME)[0];

                if (!instance.Namespaces.HasNamespace(aName))
                {
                    instance.Namespaces.AddNamespace(aName,
                        builder.GetFullNmspByPrefix(aName));
                }

                // A third part that is present and not just the lone delimiter makes the member
                // typed; otherwise it is explicit.
                if (axisAndMembers.Length > 2 &&
                    axisAndMembers[2] != TreeViewItem.DELIMITER_BETWEEN_NMSP_AND_NAME.ToString())
                {
                    string[] typedVal = axisAndMembers[2].Split(TreeViewItem.DELIMITER_BETWEEN_NMSP_AND_NAME);

                    string mName = axisAndMembers[1].Split(TreeViewItem.DELIMITER_BETWEEN_NMSP_AND_NAME)[0];
                    // mValue is what follows the member prefix and one delimiter, e.g. with
                    // delimiter ':' a member part "p:42" gives mName "p" and mValue "42".
                    string mValue = axisAndMembers[1].Remove(0, mName.Length + 1);

                    if (scenario != null)
                    {
                        // A scenario wins when both targets are given; the second namespace is
                        // resolved from the typed element's prefix.
                        scenario.AddTypedMember(axisAndMembers[0], axisAndMembers[2], mValue,
                            builder.GetFullNmspByPrefix(aName),
                            builder.GetFullNmspByPrefix(typedVal[0]));
                    }
                    else if (segment != null)
                    {
                        segment.AddTypedMember(axisAndMembers[0], axisAndMembers[2], mValue,
                            builder.GetFullNmspByPrefix(aName),
                            builder.GetFullNmspByPrefix(typedVal[0]));
                    }
                    // Skips the explicit-member branch for this segment.
                    continue;
                }
                else
                {
                    if (scenario != null)
                    {
                        // The member's namespace is resolved from the member part's own prefix,
                        // which can differ from the axis prefix.
                        scenario.AddExplicitMember(axisAndMembers[0], axisAndMembers[1],
                            builder.GetFullNmspByPrefix(aName),
                            builder.GetFullNmspByPrefix(axisAndMembers[1].Split(TreeViewItem.DELIMITER_BETWEEN_NMSP_AND_NAME)[0])
                            );
                    }
                    else if (segment != null)
                    {
                        segment.AddExplicitMember(axisAndMembers[0], axisAndMembers[1],
                            builder.GetFullNmspByPrefix(aName),
                            builder.GetFullNmspByPrefix(axisAndMembers[1].Split(TreeViewItem.DELIMITER_BETWEEN_NMSP_AND_NAME)[0])
                            );
                    }
                }
            }
        }

        /// <summary>
        /// Получение контекстов того отчетного периода, который выбрал юзер. Если в прошлых отчетных периодах уже был контекст на этот период и этот факт - не скопировать, если задан флаг.
        /// </summary>
        /// <param name="xBRLInstance"></param>
        /// <param name="period">Период, с которого начинать</param>
        /// <returns></returns>
        public static List<Context> GetContextsForPeriodWithoutCrosses(Instance xBRLInstance, ContextPeriod period, List<ContextPeriod> periodsWithoutCurrent)
        {
            // Collects start instants, end instants and matching durations, each group skipped
            // when another period already covers it.
            var result = new List<Context>();

            var startDate = period.StartDate;
            // An opening balance is an instant dated the day before the period starts.
            var startDateInContext = startDate.AddDays(-1);
            // The start instant is skipped when another period starts on the same day or ends on
            // that previous day.
            if (periodsWithoutCurrent.FirstOrDefault(p => p.StartDate == startDate || p.EndDate == startDateInContext) == null)
            {
                result.AddRange(xBRLInstance.Contexts.Where(c => c.Period.Instant == (startDateInContext)).ToList());
            }

            var endDate = period.EndDate;
            // The day after the end is the start of a following period that would already claim
            // this end instant.
            var endDateInContextForStart = endDate.AddDays(1);
            // The end instant is skipped when another period ends on the same day or starts the
            // next day.
            if (periodsWithoutCurrent.FirstOrDefault(p => p.StartDate == endDateInContextForStart || p.EndDate == endDate) == null)
            {
                result.AddRange(xBRLInstance.Contexts.Where(c => c.Period.Instant == (endDate)).ToList());
            }

            // Duration contexts are taken only when no other period has exactly the same start and
            // end.
            if (periodsWithoutCurrent.FirstOrDefault(p => p.StartDate == startDate && p.EndDate == endDate) == null)
            {
                result.AddRange(xBRLInstance.Contexts.Where(c => c.Period.StartDate == startDate &&
                                                                                c.Period.EndDate == endDate).ToList());
            }


            return result;
        }

        public static List<Fact> GetFactsWithContexts(Instance xBRLInstance, List<Context> contexts)
        {
            var result = new List<Fact>();
            // Facts are appended context by context in list order, so a context listed twice
            // contributes its facts twice.
            foreach (var context in contexts)
            {
                result.AddRange(xBRLInstance.Facts.Where(f => f.Context == context));
            }
            return result;
        }

        /// <summary>
        /// Удаление фактов по списку
        /// </summary>
        /// <param name="facts"></param>
        public static void DeleteFacts(Instance xBRLInstance, List<Fact> facts)
        {
            // Each listed fact is removed from the instance's Facts collection; its context is
            // left in place.
            foreach (var f in facts)
            {
                xBRLInstance.Facts.Remove(f);
            }
        }
    }
}
