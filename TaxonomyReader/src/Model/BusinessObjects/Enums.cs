using System.ComponentModel;

namespace TaxonomyReader
{
    /// <summary>
    /// Kind of linkbase named by a linkbaseRef; the description is the xlink:role that marks it.
    /// </summary>
    public enum LinkBaseType
    {
        [Description("http://www.xbrl.org/2003/role/calculationLinkbaseRef")] calculationLink,
        [Description("http://www.xbrl.org/2003/role/definitionLinkbaseRef")] definitionLink,
        [Description("http://www.xbrl.org/2003/role/labelLinkbaseRef")] labelLink,
        [Description("http://www.xbrl.org/2003/role/presentationLinkbaseRef")] presentationLink,
        [Description("http://www.xbrl.org/2003/role/referenceLinkbaseRef")] referenceLink
    }

    /// <summary>
    /// Dimensional arc roles; the description is the arcrole URI that EnumExtensions.GetEnumValue
    /// maps back to the member.
    /// </summary>
    public enum ArcRole
    {
        [Description("http://xbrl.org/int/dim/arcrole/all")] All,
        [Description("http://xbrl.org/int/dim/arcrole/notAll")] NotAll,
        [Description("http://xbrl.org/int/dim/arcrole/hypercube-dimension")] Hypercube_Dimension,
        [Description("http://xbrl.org/int/dim/arcrole/dimension-domain")] Dimension_Domain,
        [Description("http://xbrl.org/int/dim/arcrole/domain-member")] Domain_Member
    }

    /// <summary>
    /// Label roles; ToDescriptionString gives the role URI.
    /// </summary>
    public enum LabelRole
    {
        [Description("http://www.xbrl.org/2003/role/label")] label
    }

    /// <summary>
    /// Data type of a concept. The lower-case and prefixed names are the spellings that callers
    /// use for the same kinds of value; XsdReader sets the member whose name equals the local name
    /// of the schema type (ignoring case), or that of its kind of value (XsdReader.TypeOf), the
    /// base's for a type that the schema defines, CustomType for any other type and Undefined
    /// without one.
    /// </summary>
    public enum XsdType
    {
        Undefined,
        CustomType,
        item,
        M, Num, D, S, Se, Sn, Sd, Sx, St, Bool,
        ElementType, DoubleType, DecimalType, PercentType, SharesType, MonetaryType, PureType, DateTimeXsdType, MomentTimeType, BoolElementType,
        enumItemType, xsdstringType, xbrliStringItemType, xbrliSharesItemType, xbrliPerShareItemType, xbrliPureItemType, xbrliDecimalItemType, xbrliMonetaryItemType, xsdIntType,
        StringItemType, IntegerItemType, DecimalItemType, SharesItemType, BooleanItemType, DateItemType, DateTimeItemType, MonetaryItemType, EnumerationItemType,
        Date, DateTime, Decimal, Double, Float, Monetary, Pure, String, Integer, Int, Long, Boolean, StringTbl
    }

    /// <summary>
    /// xbrli:periodType of a concept. The lower-case spellings are the same values.
    /// </summary>
    public enum XsdPeriodType
    {
        Instant,
        Duration,
        instant = Instant,
        instantType = Instant
    }

    /// <summary>
    /// xbrldt:contextElement of a hypercube. The lower-case spellings are the values as the
    /// linkbase writes them, so Enum.TryParse of the attribute finds them.
    /// </summary>
    public enum ContextElement
    {
        Segment,
        Scenario,
        segment = Segment,
        scenario = Scenario
    }

    /// <summary>
    /// Stage of a taxonomy file reported through TaxonomyLoader.ProgressChanged.
    /// </summary>
    public enum FileStatus
    {
        Reading,
        Downloading,
        Downloadcompleted
    }
}

namespace TaxonomyReader.Model.BusinessObjects
{
    /// <summary>
    /// substitutionGroup of a concept; groups other than these read as item.
    /// </summary>
    public enum XsdSubstitutionGroup
    {
        item,
        hypercubeItem,
        dimensionItem
    }
}
