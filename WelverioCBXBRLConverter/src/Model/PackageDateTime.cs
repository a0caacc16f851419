namespace Welverio.CB.XBRL_Converter.Model
{
    /// <summary>
    /// An item of MainViewModel.PackageDateList, which nothing fills.
    /// </summary>
    public class PackageDateTime
    {
    }
}
