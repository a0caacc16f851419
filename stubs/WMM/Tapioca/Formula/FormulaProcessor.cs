// Stand-in for the XBRL processor's formula engine (WMM.Tapioca.Formula.FormulaProcessor). It
// evaluates no formula assertions: it binds the instance's facts to the DTS and reports as errors
// the facts it cannot bind.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using WMM.Tapioca.Instance;
using WMM.Tapioca.Utilities;

namespace WMM.Tapioca.Formula
{
    /// <summary>
    /// Told the name of each stage as it starts.
    /// </summary>
    public delegate void OperationStartMessage(string message);

    /// <summary>
    /// Receives the checks that failed.
    /// </summary>
    public interface IAssertionLog
    {
        void AddError(EvaluationAssertionEvaluationLogLine line);
    }

    public class FormulaProcessor
    {
        /// <summary>
        /// Reports to log, as errors, each fact (tuples and the facts inside them included) whose
        /// element the DTS's schemas do not declare, and each contextRef or unitRef that names no
        /// context or unit of the instance. Stops when cts is cancelled.
        /// </summary>
        /// <param name="dts">The DTS, with the instance to check attached.</param>
        /// <param name="flag">The converter passes false; the stand-in does not use it.</param>
        /// <param name="operationStart">Told when the check starts.</param>
        /// <param name="cts">Cancels the run between facts.</param>
        /// <param name="log">Where the errors go.</param>
        public FormulaProcessor(Dts dts, bool flag, OperationStartMessage operationStart, CancellationTokenSource cts, IAssertionLog log)
        {
            InstanceDocument instance = dts.Instance;
            if (instance == null)
            {
                return;
            }
            operationStart("Проверка фактов документа..");
            Queue<XmlElement> pending = new Queue<XmlElement>(instance.Items);
            while (pending.Count > 0 && !cts.IsCancellationRequested)
            {
                XmlElement fact = pending.Dequeue();
                XmlQualifiedName name = new XmlQualifiedName(fact.LocalName, fact.NamespaceURI);
                string contextRef = fact.GetAttribute("contextRef");
                string unitRef = fact.GetAttribute("unitRef");
                if (dts.Concepts.Find(name) == null)
                {
                    Report(log, fact, "concept", "Элемент факта объявлен в схемах таксономии",
                        string.Format("Элемент {0} не объявлен в схемах таксономии", name));
                }
                if (contextRef != "" && !instance.Contexts.ContainsKey(contextRef))
                {
                    Report(log, fact, "contextRef", "Контекст факта есть в документе",
                        string.Format("Контекст {0} факта {1} не найден в документе", contextRef, name));
                }
                if (unitRef != "" && !instance.Units.ContainsKey(unitRef))
                {
                    Report(log, fact, "unitRef", "Единица измерения факта есть в документе",
                        string.Format("Единица измерения {0} факта {1} не найдена в документе", unitRef, name));
                }
                if (!fact.HasAttribute("contextRef"))
                {
                    // A tuple: the facts inside it are checked too.
                    foreach (XmlElement child in fact.ChildNodes.OfType<XmlElement>())
                    {
                        pending.Enqueue(child);
                    }
                }
            }
        }

        private static void Report(IAssertionLog log, XmlElement fact, string id, string assertion, string message)
        {
            EvaluationAssertionEvaluationLogLine line = new EvaluationAssertionEvaluationLogLine
            {
                AssertionId = id,
                Assertion = assertion,
                Concept = new XmlQualifiedName(fact.LocalName, fact.NamespaceURI),
                ContextRef = fact.GetAttribute("contextRef"),
                Value = fact.HasAttribute("contextRef") ? fact.InnerText : ""
            };
            // The same text in every role, so the log shows it whichever role is chosen.
            line.Messages.AddRange(MessageRole.GetValues().Select(role => new TaxonomyMessage(role, message)));
            log.AddError(line);
        }
    }
}
