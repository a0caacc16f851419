/*
 * Supplies fixed Russian-language caption strings, one per static property, for the columns of a
 * validation log table. Each getter returns a constant literal, so the class holds no state and
 * needs no instance.
 */
namespace Welverio.CB.XBRL_Converter.Common
{
   public class LogTableHeaderManager
   {
      public static string AssertionHeader
      {
         get
         {
            return @"Валидируемое выражение";
         }
      }
      public static string MessageTextHeader
      {
         get
         {
            return @"Сообщение";
         }
      }
      public static string VariableNameHeader
      {
         get
         {
            return @"Название переменной";
         }
      }
      public static string VariableLabelHeader
      {
         get
         {
            return @"Название показателя";
         }
      }
      public static string VariableSetAssertionIdHeader
      {
         get
         {
            // Unlike the other captions, this one is the short identifier label id rather than a
            // descriptive phrase.
            return @"id";

         }
      }
      public static string ContextDescriptionHeader
      {
         get
         {
            return @"Аналитический разрез";
         }
      }
      public static string DateHeader
      {
         get
         {
            return @"Период";
         }
      }
      /// <summary>
      /// ReportPeriodHeader and ReportPeriodValueHeader are distinct captions: one names the period
      /// itself, the other the value reported for it.
      /// </summary>
      public static string ReportPeriodHeader
      {
         get
         {
            return @"Отчетный период";
         }
      }
      public static string ReportPeriodValueHeader
      {
         get
         {
            return @"Значение за отчетный период";
         }
      }
      public static string TableHeader
      {
         get
         {
            return @"Заголовок таблицы";
         }
      }
      public static string FormulaHeader
      {
         get
         {
            return @"Формула";

         }
      }
      public static string ValueHeader
      {
         get 
         {
            return @"Значение";
         }
      }
      /// <summary>
      /// CalculatedValueHeader and ValueHeader give separate captions for a calculated value and a
      /// plain value.
      /// </summary>
      public static string CalculatedValueHeader
      {
         get 
         {
            return @"Расчётное значение";
         }
      }
   }
}
