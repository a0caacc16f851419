namespace Welverio.CB.XBRL_Converter.Properties {
    
    
    /// <summary>
    ///   Класс ресурсов со строгой типизацией для поиска локализованных строк и т.д.
    /// </summary>
    // Этот класс создан автоматически классом StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Welverio.CB.XBRL_Converter.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Переопределяет свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Ищет настроенную строку, аналогичную &lt;?xml version=&quot;1.0&quot; encoding=&quot;utf-8&quot; ?&gt;
        ///&lt;configuration&gt;
        ///  &lt;userSettings&gt;
        ///    &lt;Welverio.CB.XBRL_Converter.Properties.Settings&gt;
        ///      &lt;setting name=&quot;CustomFilterFileName&quot; serializeAs=&quot;String&quot;&gt;
        ///        &lt;value&gt;CustomAxisFilter.xml&lt;/value&gt;
        ///      &lt;/setting&gt;
        ///      &lt;setting name=&quot;DefaultFilterFileName&quot; serializeAs=&quot;String&quot;&gt;
        ///        &lt;value&gt;DefaultAxisFilter.xml&lt;/value&gt;
        ///      &lt;/setting&gt;
        ///      &lt;setting name=&quot;CustomTmpFilterFileName&quot; serializeAs=&quot;String&quot;&gt;
        ///        &lt;value&gt;CustomTmpAxisFilter.xml&lt;/value&gt;
        ///      &lt;/setting&gt;
        /// [остальная часть строки усечена]&quot;;.
        /// </summary>
        internal static string CustomSettings {
            get {
                return ResourceManager.GetString("CustomSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет настроенную строку, аналогичную update.
        /// </summary>
        internal static string String1 {
            get {
                return ResourceManager.GetString("String1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет настроенную строку, аналогичную &lt;?xml version=&quot;1.0&quot; encoding=&quot;utf-8&quot;?&gt;
        ///&lt;taxonomiesGroup&gt;
        ///  &lt;Taxonomies updateUrl=&quot;http://&quot; autoUpdate=&quot;true&quot;&gt;&lt;/Taxonomies&gt;
        ///&lt;/taxonomiesGroup&gt;.
        /// </summary>
        internal static string Taxonomies {
            get {
                return ResourceManager.GetString("Taxonomies", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет настроенную строку, аналогичную &lt;unitInfoList xmlns:xsi=&quot;http://www.w3.org/2001/XMLSchema-instance&quot; xmlns:xsd=&quot;http://www.w3.org/2001/XMLSchema&quot;&gt;
        ///  &lt;unitList&gt;
        ///    &lt;unitInfo unit=&quot;999&quot; okeiCode=&quot;999&quot; name=&quot;Денежная единица страны представления информации&quot; okeiName=&quot;Денежная единица страны представления информации&quot;&gt;&lt;/unitInfo&gt;
        ///    &lt;unitInfo unit=&quot;AED&quot; okeiCode=&quot;784&quot; name=&quot;Дирхам ОАЭ&quot; okeiName=&quot;Дирхам ОАЭ&quot;&gt;&lt;/unitInfo&gt;
        ///    &lt;unitInfo unit=&quot;AFN&quot; okeiCode=&quot;971&quot; name=&quot;Афгани&quot; okeiName=&quot;Афгани&quot;&gt;&lt;/unitInfo&gt;
        /// [остальная часть строки усечена]&quot;;.
        /// </summary>
        internal static string UnitsFullList {
            get {
                return ResourceManager.GetString("UnitsFullList", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет настроенную строку, аналогичную update.
        /// </summary>
        internal static string update {
            get {
                return ResourceManager.GetString("update", resourceCulture);
            }
        }
    }
}
