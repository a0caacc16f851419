// Stand-in for the XBRL processor's calculation check (WMM.Tapioca.Validate.ValidateCalculations):
// adds up the instance's facts along the DTS's summation-item arcs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace WMM.Tapioca.Validate
{
    public class ValidateCalculations
    {
        private const string SummationItem = "http://www.xbrl.org/2003/arcrole/summation-item";
        private const string XsiNamespace = "http://www.w3.org/2001/XMLSchema-instance";

        // Non-nil numeric facts at the top level, by concept, then by context and unit.
        private readonly Dictionary<XmlQualifiedName, List<XmlElement>> factsByConcept =
            new Dictionary<XmlQualifiedName, List<XmlElement>>();

        /// <summary>
        /// Checks, for every summation arc network of the DTS, each reported total against the
        /// weighted sum of its contributing facts of the same context and unit, each rounded to the
        /// total's decimals. A total with no contributing fact, or with a duplicated or unreadable
        /// fact among those bound, is not checked. Every total that does not add up goes to log.
        /// </summary>
        /// <param name="dts">The DTS, with the instance to check attached.</param>
        /// <param name="flag">The converter passes false; the stand-in does not use it.</param>
        /// <param name="log">Where the inconsistencies go.</param>
        public ValidateCalculations(Dts dts, bool flag, ICalculationLog log)
        {
            if (dts.Instance == null)
            {
                return;
            }
            foreach (XmlElement fact in dts.Instance.Items.Where(item => item.HasAttribute("unitRef")
                && item.GetAttribute("nil", XsiNamespace) != "true"))
            {
                XmlQualifiedName name = new XmlQualifiedName(fact.LocalName, fact.NamespaceURI);
                if (!factsByConcept.ContainsKey(name))
                {
                    factsByConcept[name] = new List<XmlElement>();
                }
                factsByConcept[name].Add(fact);
            }

            // An arc that a prohibiting arc of the same network, from and to cancels is left out.
            var networks = dts.Calculations.Where(arc => arc.Arcrole == SummationItem)
                .GroupBy(arc => new { arc.Role, arc.From, arc.To })
                .Where(same => !same.Any(arc => arc.Prohibited))
                .Select(same => same.First())
                .GroupBy(arc => new { arc.Role, arc.From });
            foreach (var network in networks)
            {
                Concept total = dts.Concepts[network.Key.From];
                List<XmlElement> totals;
                if (total == null || !factsByConcept.TryGetValue(total.Name, out totals))
                {
                    continue;
                }
                List<Tuple<Concept, decimal>> items = network.Where(arc => dts.Concepts[arc.To] != null)
                    .Select(arc => Tuple.Create(dts.Concepts[arc.To], arc.Weight)).ToList();
                string formula = total.Name.Name + " =" + string.Concat(items.Select((item, i) => Term(item.Item1, item.Item2, i == 0)));
                foreach (XmlElement totalFact in totals)
                {
                    Check(network.Key.Role, total, totalFact, items, formula, log);
                }
            }
        }

        private void Check(string role, Concept total, XmlElement totalFact, List<Tuple<Concept, decimal>> items, string formula, ICalculationLog log)
        {
            string contextRef = totalFact.GetAttribute("contextRef");
            string unitRef = totalFact.GetAttribute("unitRef");
            int? decimals = Decimals(totalFact);
            decimal reported;
            if (Bound(total, contextRef, unitRef).Count != 1 || !TryValue(totalFact, out reported))
            {
                return;
            }

            decimal sum = 0;
            bool anyBound = false;
            foreach (Tuple<Concept, decimal> item in items)
            {
                List<XmlElement> bound = Bound(item.Item1, contextRef, unitRef);
                decimal value;
                if (bound.Count == 0)
                {
                    continue;
                }
                if (bound.Count > 1 || !TryValue(bound[0], out value))
                {
                    return;
                }
                sum += item.Item2 * Round(value, decimals);
                anyBound = true;
            }

            if (anyBound && Round(reported, decimals) != Round(sum, decimals))
            {
                log.AddInconsistency(new CalculationLogLine
                {
                    Role = role,
                    ConceptId = total.Id,
                    Concept = total.Name,
                    ContextRef = contextRef,
                    UnitRef = unitRef,
                    Formula = formula,
                    Value = Round(reported, decimals),
                    CalculatedValue = Round(sum, decimals)
                });
            }
        }

        private List<XmlElement> Bound(Concept concept, string contextRef, string unitRef)
        {
            List<XmlElement> facts;
            return factsByConcept.TryGetValue(concept.Name, out facts)
                ? facts.Where(fact => fact.GetAttribute("contextRef") == contextRef && fact.GetAttribute("unitRef") == unitRef).ToList()
                : new List<XmlElement>();
        }

        private static string Term(Concept concept, decimal weight, bool first)
        {
            string sign = weight < 0 ? " -" : first ? "" : " +";
            decimal factor = Math.Abs(weight);
            return sign + " " + (factor == 1 ? "" : factor.ToString(CultureInfo.InvariantCulture) + " * ") + concept.Name.Name;
        }

        private static bool TryValue(XmlElement fact, out decimal value)
        {
            return decimal.TryParse(fact.InnerText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// The fact's decimals; null for INF or when only precision is given.
        /// </summary>
        private static int? Decimals(XmlElement fact)
        {
            int decimals;
            return int.TryParse(fact.GetAttribute("decimals"), NumberStyles.Integer, CultureInfo.InvariantCulture, out decimals)
                ? decimals : (int?)null;
        }

        private static decimal Round(decimal value, int? decimals)
        {
            if (decimals == null)
            {
                return value;
            }
            if (decimals >= 0)
            {
                return Math.Round(value, Math.Min(decimals.Value, 28));
            }
            decimal scale = 1;
            for (int i = 0; i < Math.Min(-decimals.Value, 28); i++)
            {
                scale *= 10;
            }
            return Math.Round(value / scale) * scale;
        }
    }
}
