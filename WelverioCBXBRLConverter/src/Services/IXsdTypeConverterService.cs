/*
 * Works with values against an XsdType in three ways: validate only, convert to an object, or
 * validate and serialize to a string. Each method returns a bool for success.
 */
using TaxonomyReader;

namespace Welverio.CB.XBRL_Converter.Services
{
    public interface IXsdTypeConverterService
    {
        bool TryValidateAndSerialize(XsdType type, object inValue, out string outValue);

        bool TryGet(XsdType type, object inValue, out object returnValue);        

        bool TryValidate(XsdType type, object inValue);
    }
}
