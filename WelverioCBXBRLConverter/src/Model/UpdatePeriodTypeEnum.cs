/*
 * Lists six update periods, from one day to annually. Each member carries a Russian Description
 * text meaning one day, daily, weekly, monthly, quarterly and annually.
 */
using System.ComponentModel;

namespace Welverio.CB.XBRL_Converter.Model
{
    public enum UpdatePeriodTypeEnum
    {
        [Description("Один день")]
        OneDay,
        [Description("Ежедневно")]
        EveryDay,
        [Description("Еженедельно")]
        EveryWeek,
        [Description("Ежемесячно")]
        EveryMonth,
        [Description("Ежеквартально")]
        Quarterly,
        [Description("Ежегодно")]
        Annually
    }
}
