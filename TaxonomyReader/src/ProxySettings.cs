namespace TaxonomyReader
{
    /// <summary>
    /// The proxy through which TaxonomyLoader downloads files that the catalog does not map.
    /// </summary>
    public class ProxySettings
    {
        public string Server { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
    }

    /// <summary>
    /// Reports loading progress: a target ("*"), a message, whether loading is being cancelled
    /// and the progress reached, if any.
    /// </summary>
    public delegate void UpdateActionTextDelegate(string target, string message, bool cancel, double? progress);
}
