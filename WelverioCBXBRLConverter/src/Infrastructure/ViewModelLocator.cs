using GalaSoft.MvvmLight.Ioc;
using CommonServiceLocator;
using CommonInfrastructure;

namespace Welverio.CB.XBRL_Converter.Infrastructure
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Registers the view models and services in the IoC container.
        /// </summary>
        static ViewModelLocator()
        {
            // Must run before any GetInstance call. The static constructor ensures this on first
            // use of the class.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);
            
            // Register view models
            SimpleIoc.Default.Register<IMainViewModel, ViewModel.MainViewModel>();
            // register services
            SimpleIoc.Default.Register<IAppSettingsService, Helpers.AppSettingsService>();
            SimpleIoc.Default.Register<Services.IXsdTypeConverterService, Services.XsdTypeConverterService>();
        }

        /// <summary>
        /// Gets the Main property.
        /// </summary>
        public ViewModel.MainViewModel Main
        {
            // SimpleIoc returns the same cached instance on every call. The cast gives null if the
            // registered type is not MainViewModel.
            get { return ServiceLocator.Current.GetInstance<IMainViewModel>() as ViewModel.MainViewModel; }
        }

        public static void Cleanup()
        {
        }
    }
}
