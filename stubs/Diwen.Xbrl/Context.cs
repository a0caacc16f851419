// Stands in for the Diwen.Xbrl library (the customised build the converter was made with). Written
// from the converter's calls: contexts, periods and entities.
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Diwen.Xbrl
{
    /// <summary>
    /// An XBRL context. Two contexts are equal when entity, period, segment and scenario members
    /// are equal; the id takes no part. The == operator stays reference equality.
    /// </summary>
    public class Context : IEquatable<Context>
    {
        public Context()
        {
        }

        public Context(Scenario scenario)
        {
            Scenario = scenario;
        }

        public Context(Entity entity, Segment segment)
        {
            Entity = entity;
            Entity.Segment = segment;
        }

        /// <summary>
        /// Given by <see cref="ContextCollection.Add"/> or read from the file.
        /// </summary>
        public string Id { get; set; }

        public Entity Entity { get; set; }

        public Period Period { get; set; }

        public Scenario Scenario { get; set; }

        /// <summary>
        /// A deep copy without the id, so the copy gets its own id when it is added.
        /// </summary>
        public Context Clone()
        {
            return new Context
            {
                Entity = Entity?.Clone(),
                Period = Period?.Clone(),
                Scenario = Scenario?.CopyTo(new Scenario(Scenario.Instance))
            };
        }

        public bool Equals(Context other)
        {
            return other != null && Equals(Period, other.Period) && Equals(Entity, other.Entity)
                && MemberContainer.SameMembers(Scenario, other.Scenario);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Context);
        }

        public override int GetHashCode()
        {
            return (Period?.GetHashCode() ?? 0) ^ (Entity?.GetHashCode() ?? 0) ^ MemberContainer.MembersHash(Scenario);
        }
    }

    /// <summary>
    /// An instant or a start and end date. A date left at DateTime.MinValue is not set: an instant
    /// period has no start and end date, a duration has no instant.
    /// </summary>
    public class Period
    {
        /// <summary>
        /// A period with no dates ("forever").
        /// </summary>
        internal Period()
        {
        }

        public Period(DateTime instant)
        {
            Instant = instant;
        }

        public Period(DateTime startDate, DateTime endDate)
        {
            StartDate = startDate;
            EndDate = endDate;
        }

        public DateTime Instant { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        internal Period Clone()
        {
            return (Period)MemberwiseClone();
        }

        public override bool Equals(object obj)
        {
            var other = obj as Period;
            return other != null && Instant == other.Instant && StartDate == other.StartDate && EndDate == other.EndDate;
        }

        public override int GetHashCode()
        {
            return Instant.GetHashCode() ^ (StartDate.GetHashCode() * 31) ^ (EndDate.GetHashCode() * 17);
        }
    }

    /// <summary>
    /// The reporting entity: identifier with its scheme, and an optional segment.
    /// </summary>
    public class Entity
    {
        public Entity(string scheme, string identifier)
        {
            Identifier = new EntityIdentifier(scheme, identifier);
        }

        public EntityIdentifier Identifier { get; }

        public Segment Segment { get; set; }

        internal Entity Clone()
        {
            return new Entity(Identifier.Scheme, Identifier.Value) { Segment = Segment?.CopyTo(new Segment(Segment.Instance)) };
        }

        public override bool Equals(object obj)
        {
            var other = obj as Entity;
            return other != null && Identifier.Scheme == other.Identifier.Scheme && Identifier.Value == other.Identifier.Value
                && MemberContainer.SameMembers(Segment, other.Segment);
        }

        public override int GetHashCode()
        {
            return (Identifier.Value?.GetHashCode() ?? 0) ^ MemberContainer.MembersHash(Segment);
        }
    }

    public class EntityIdentifier
    {
        internal EntityIdentifier(string scheme, string value)
        {
            Scheme = scheme;
            Value = value;
        }

        internal string Scheme { get; }

        public string Value { get; set; }
    }

    /// <summary>
    /// The contexts of an instance. Add keeps one context per value.
    /// </summary>
    public class ContextCollection : Collection<Context>
    {
        /// <summary>
        /// Returns the equal context already held; otherwise holds the given one, gives it an id
        /// when it has none or its id is taken, and returns it.
        /// </summary>
        public new Context Add(Context context)
        {
            var held = this.FirstOrDefault(c => c.Equals(context));
            if (held != null)
            {
                return held;
            }
            if (string.IsNullOrEmpty(context.Id) || IsTaken(context.Id))
            {
                var n = Count + 1;
                while (IsTaken("c" + n))
                {
                    n++;
                }
                context.Id = "c" + n;
            }
            base.Add(context);
            return context;
        }

        private bool IsTaken(string id)
        {
            // Callers compare context ids ignoring case, so ids must differ in more than case.
            return this.Any(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
        }
    }
}
