/*
 * Checks and converts a value for an XSD type, grouping the types into date, date-time, number,
 * text and integer families. TryGet does the work: it accepts an already typed value as is, then
 * tries a string parse with the invariant culture, and finally falls back to a Convert call whose
 * format, cast and overflow exceptions become false. TryValidate keeps only the success flag, and
 * TryValidateAndSerialize turns the converted value into text. Any type outside the listed
 * families throws ArgumentException instead of returning false.
 */
using System;
using System.Globalization;

namespace Welverio.CB.XBRL_Converter.Services
{
  public class XsdTypeConverterService : IXsdTypeConverterService
  {
    private const string dataPattern = "yyyy-MM-dd";
    private const string dataTimePattern = "yyyy-MM-ddTHH:mm:ss";

    public bool TryValidate(TaxonomyReader.XsdType type, object inValue)
    {
      object result;
      return TryGet(type, inValue, out result);
    }

    public bool TryValidateAndSerialize(TaxonomyReader.XsdType type, object inValue, out string outValue)
    {
      object outObj;
      var isSuccess = TryGet(type, inValue, out outObj);

      // Only Date and DateTime get the fixed patterns; a DateItemType or DateTimeItemType value
      // falls through to the invariant default text, which puts the month first and includes the
      // time.
      if (type == TaxonomyReader.XsdType.Date && outObj is DateTime)
      {
        outValue = ((DateTime)outObj).ToString(dataPattern);
        return isSuccess;
      }
      else if (type == TaxonomyReader.XsdType.DateTime && outObj is DateTime)
      {
        outValue = ((DateTime)outObj).ToString(dataTimePattern);
        return isSuccess;
      }

      // On failure outObj is null and Convert.ToString turns it into an empty string, returned
      // together with false; doubles come out in invariant form, for instance 1E+20 for a very
      // large value.
      outValue = Convert.ToString(outObj, CultureInfo.InvariantCulture);
      return isSuccess;
    }

    public bool TryGet(TaxonomyReader.XsdType type, object inValue, out object returnValue)
    {
      returnValue = null;
      var isSuccess = false;
      var inString = inValue as String;
      var isString = inString != null;

      switch (type)
      {
        case TaxonomyReader.XsdType.Date:
        case TaxonomyReader.XsdType.DateItemType:
          {
            // A DateTime input keeps only its date part, dropping any time of day.
            var isDateGiven = inValue is DateTime;
            DateTime date = inValue is DateTime ? (DateTime)inValue : default(DateTime);
            if (isDateGiven)
            {
              returnValue = date.Date;
              isSuccess = true;
              break;
            }

            if (isString)
            {
              DateTime parsedDate;
              isSuccess = DateTime.TryParse(inString, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate);

              if (isSuccess)
              {
                returnValue = parsedDate.Date;
              }
            }

            if (!isSuccess)
            {
              try
              {
                // Convert.ToDateTime maps null to DateTime.MinValue, so a null input counts as a
                // valid date; a string already rejected by TryParse fails again here with
                // FormatException.
                returnValue = Convert.ToDateTime(inValue, CultureInfo.InvariantCulture).Date;
                isSuccess = true;
              }
              catch (FormatException)
              {
                isSuccess = false;
              }
              catch (InvalidCastException)
              {
                isSuccess = false;
              }
            }
          }
          break;

        case TaxonomyReader.XsdType.DateTime:
        case TaxonomyReader.XsdType.DateTimeItemType:
          {
            var isDateGiven = inValue is DateTime;
            DateTime date = inValue is DateTime ? (DateTime)inValue : default(DateTime);
            if (isDateGiven)
            {
              returnValue = date;
              isSuccess = true;
              break;
            }

            if (isString)
            {
              DateTime parsedDate;
              isSuccess = DateTime.TryParse(inString, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate);

              if (isSuccess)
              {
                returnValue = parsedDate;
              }
            }

            if (!isSuccess)
            {
              try
              {
                // As above, null succeeds here as DateTime.MinValue; other objects that cannot
                // convert raise InvalidCastException and yield false.
                returnValue = Convert.ToDateTime(inValue, CultureInfo.InvariantCulture);
                isSuccess = true;
              }
              catch (FormatException)
              {
                isSuccess = false;
              }
              catch (InvalidCastException)
              {
                isSuccess = false;
              }
            }
          }
          break;

        case TaxonomyReader.XsdType.Decimal:
        case TaxonomyReader.XsdType.Double:
        case TaxonomyReader.XsdType.Float:
        case TaxonomyReader.XsdType.Monetary:
        case TaxonomyReader.XsdType.Pure:
        case TaxonomyReader.XsdType.DecimalItemType:
        case TaxonomyReader.XsdType.MonetaryItemType:
        case TaxonomyReader.XsdType.SharesItemType:
          {
            var isDouble = inValue is double;
            double temp = inValue is double ? (double)inValue : 0;
            if (isDouble)
            {
              returnValue = temp;
              isSuccess = true;
              break;
            }

            if (isString)
            {
              double parsedDouble;
              isSuccess = Double.TryParse(inString,

                NumberStyles.AllowLeadingWhite
                | NumberStyles.AllowTrailingWhite
                | NumberStyles.AllowLeadingSign
                | NumberStyles.AllowDecimalPoint
                | NumberStyles.AllowExponent
                | NumberStyles.AllowCurrencySymbol

                , CultureInfo.InvariantCulture, out parsedDouble);

              if (isSuccess)
              {
                returnValue = parsedDouble;
              }
            }

            if (!isSuccess)
            {
              try
              {
                // A null input becomes 0 and succeeds.
                returnValue = Convert.ToDouble(inValue, CultureInfo.InvariantCulture);
                isSuccess = true;
              }
              catch (FormatException)
              {
                isSuccess = false;
              }
              catch (InvalidCastException)
              {
                isSuccess = false;
              }
              catch (OverflowException)
              {
                isSuccess = false;
              }
            }
          }
          break;

        case TaxonomyReader.XsdType.String:
        case TaxonomyReader.XsdType.StringItemType:
        case TaxonomyReader.XsdType.BooleanItemType:
          // Always succeeds: null becomes an empty string, and BooleanItemType text is not checked
          // for true or false.
          returnValue = Convert.ToString(inValue, CultureInfo.InvariantCulture);
          isSuccess = true;
          break;

        case TaxonomyReader.XsdType.Integer:
        case TaxonomyReader.XsdType.IntegerItemType:
          {
            // A long or an int is returned as given, so the boxed result can be either Int64 or
            // Int32.
            var isLong = inValue is long;
            long temp = inValue is long ? (long)inValue : 0;
            if (isLong)
            {
              returnValue = temp;
              isSuccess = true;
              break;
            }

            var isInt = inValue is Int32;
            Int32 temp1 = inValue is Int32 ? (Int32)inValue : 0;
            if (isInt)
            {
              returnValue = temp1;
              isSuccess = true;
              break;
            }

            if (isString)
            {
              long parsedLong;
              // NumberStyles.Any admits separators, currency, parentheses and a decimal point:
              // "1,000" gives 1000, "(5)" gives -5, "12.0" gives 12, while "12.5" fails because
              // its fraction is not zero.
              isSuccess = Int64.TryParse(inString, NumberStyles.Any, CultureInfo.InvariantCulture, out parsedLong);

              if (isSuccess)
              {
                returnValue = parsedLong;
              }
            }

            if (!isSuccess)
            {
              try
              {
                // A double such as 12.7 is rounded to 13 here rather than rejected, and 2.5 rounds
                // to 2 because Convert rounds halves to even; null yields 0.
                returnValue = Convert.ToInt64(inValue, CultureInfo.InvariantCulture);
                isSuccess = true;
              }
              catch (FormatException)
              {
                isSuccess = false;
              }
              catch (InvalidCastException)
              {
                isSuccess = false;
              }
              catch (OverflowException)
              {
                isSuccess = false;
              }
            }
          }
          break;
        default:
          throw new ArgumentException("неизвестный TaxonomyReader.XsdType для метода TryGet");
      }
      return isSuccess;
    }
  }
}
