namespace Welverio.CB.XBRL_Converter.Log
{
    /// <summary>
    /// One row of the load log: a line of an imported file that was not loaded, and why.
    /// </summary>
    public class LogLoadCsv
    {
        public string NumberString { get; set; }
        public string Values_Context_Unit { get; set; }
        public string Comment { get; set; }
    }
}
