namespace CommonInfrastructure
{
    /// <summary>
    /// The main window's view model as the service locator hands it out.
    /// </summary>
    public interface IMainViewModel
    {
        void SetChangesInPackageWereMade(bool changesWereMade);
    }
}
