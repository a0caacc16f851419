/*
 * Sets up the WPF application at startup. The static constructor prepares the MvvmLight dispatcher
 * helper before any instance exists. The startup handler starts logging and allows only one
 * running copy unless configuration permits more. It then configures log4net, the Telerik theme
 * and Russian culture, and opens the main window. Any failure in that setup is logged and the
 * application shuts down.
 */
using Welverio.CB.XBRL_Converter.Log;
using System;
using System.Threading;
using System.Configuration;
using System.Windows;
using log4net.Config;
using Telerik.Windows.Controls;
using GalaSoft.MvvmLight.Threading;
using System.Windows.Markup;
using System.Globalization;

namespace Welverio.CB.XBRL_Converter
{
    public partial class App : Application
    {
        static App()
        {
            // This captures the UI dispatcher, so that code running on other threads can marshal
            // work back to the UI thread.
            DispatcherHelper.Initialize();
        }

        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            Logger.InitLogger();

            Boolean manyInstancesAllowed = false;
            try
            {
                // A missing or malformed setting makes Parse throw, and the empty catch then
                // leaves the default of false, which means one instance only.
                manyInstancesAllowed = Boolean.Parse(ConfigurationManager.AppSettings["manyInstancesAllowed"]);
            }
            catch
            {
            }

            if (!manyInstancesAllowed)
            {
                bool isNew;
                // The process owns the named mutex at once. isNew is false when another process
                // already holds it.
                m = new Mutex(true, "Конвертер", out isNew);
                if (!isNew)
                {
                    MessageBox.Show("Приложение 'Конвертер' уже запущено. Разрешен запуск только одного экземпляра.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    Current.Shutdown();
                    // Shutdown does not end this handler, so the return stops the window from
                    // being created.
                    return;
                }
            }



            try
            {
                XmlConfigurator.Configure();
                StyleManager.ApplicationTheme = new Windows7Theme();

                CultureInfo culture = new CultureInfo("ru-RU");
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
                // Without this override, WPF bindings format dates and numbers with en-US and
                // ignore the thread culture.
                FrameworkElement.LanguageProperty.OverrideMetadata(
                  typeof(FrameworkElement),
                  new FrameworkPropertyMetadata(
                    XmlLanguage.GetLanguage(culture.IetfLanguageTag)));

                MainWindow wind = new MainWindow();
                wind.Show();
            }
            catch (Exception exc)
            {

                // Startup failures are logged, and the application then shuts down.
                Logger.Log.Error(exc);
                Current.Shutdown();
            }



        }

        /// <summary>
        /// Keeping the mutex in a static field holds it for the whole run of the application.
        /// </summary>
        private static Mutex m;
    }
}
