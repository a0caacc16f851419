namespace CommonInfrastructure
{
    /// <summary>
    /// The program's settings service, registered in ViewModelLocator (Helpers/AppSettingsService).
    /// </summary>
    public interface IAppSettingsService
    {
    }
}
