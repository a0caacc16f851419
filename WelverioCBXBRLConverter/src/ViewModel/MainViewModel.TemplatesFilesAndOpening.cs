/*
 * Builds the cell template used by the report tree, runs the modal dialog that adds or edits an
 * extra file in the open package, stores program settings in machine-wide isolated storage, and
 * opens a package file from disk. The template is parsed from a XAML string at run time, and the
 * caller's name is spliced into every value binding, so one method serves any column. Adding and
 * editing share one routine: only a string argument selects editing, and a confirmed dialog marks
 * the package as changed. Opening reads the saved settings when none are loaded yet, to pick the
 * picker's start folder. It then asks to close, and possibly save, the current package before
 * loading the chosen file into the tree.
 */
using CommonInfrastructure;
using Diwen.Xbrl;
using Ionic.Zip;
using Welverio.CB.XBRL_Converter.View;
using System.Net.Http;
using Microsoft.VisualBasic.FileIO;
using Extended.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Interactivity;
using Welverio.CB.XBRL_Converter.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Xml;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Markup;
using WMM.Tapioca;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Welverio.CB.XBRL_Converter.Log;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System.IO;
using System.Collections.ObjectModel;
using Telerik.Windows.Controls.GridView;
using System.Threading.Tasks;
using System.Security.Cryptography;
using GalaSoft.MvvmLight.Views;
using System.Windows.Data;
using Welverio.CB.XBRL_Converter.Properties;
using Welverio.CB.XBRL_Converter.Infrastructure;
using System.Windows.Data;
using Microsoft.Win32;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization;
using MessageBox = System.Windows.MessageBox;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    /// <summary>
    /// Вью модель главного окна
    /// </summary>
    public sealed partial class MainViewModel : ViewModelBase, CommonInfrastructure.IMainViewModel
    {
        /// <summary>
        /// Создатель дата шаблонов
        /// </summary>
        /// <param name="name">Имя Story для текущего окна анкеты</param>
        /// <returns>дата шаблон для текущего типа данных</returns>
        public DataTemplate CreateDataTemplate(string name)
        {
            // XamlReader parses the whole string on each call, so a markup error throws here and
            // not at build time. In the interpolated pieces, doubled braces emit literal braces.
            // The name is placed in single quotes inside a PathConstructor markup extension that
            // sits in an XML attribute, so it must not contain an apostrophe, a brace or an
            // XML-special character. Event commands bind to the DataContext of the nearest
            // ancestor Window, which must expose them. InvertedBooleanToVisibilityConverter must
            // be resolvable as a resource where the template is applied. ElementType values
            // outside 1 to 6 match no trigger and get no editor template.
            return XamlReader.Load(XmlReader.Create(new StringReader("<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:infrastructure=\"clr-namespace:Welverio.CB.XBRL_Converter.Infrastructure;assembly=Welverio.CB.XBRL_Converter\""
                                                                                    + " xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" xmlns:i=\"clr-namespace:System.Windows.Interactivity;assembly=System.Windows.Interactivity\" xmlns:cmd=\"http://www.galasoft.ch/mvvmlight\""
                                                                                    + " xmlns:telerik=\"http://schemas.telerik.com/2008/xaml/presentation\" xmlns:ex=\"clr-namespace:Extended.Windows.Controls;assembly=Welverio.CB.XBRL_Converter\" xmlns:global=\"clr-namespace:System.Globalization;assembly=mscorlib\">"
                                                                                 +"<ContentControl Content=\"{Binding}\" Visibility=\"{Binding IsAbstract, Converter={StaticResource InvertedBooleanToVisibilityConverter}}\">"
                                                                                  +"   <i:Interaction.Triggers>"
                                                                                 +"     <i:EventTrigger EventName=\"GotKeyboardFocus\">"
                                                                                 +    "   <cmd:EventToCommand Command=\"{Binding RelativeSource={RelativeSource AncestorType=Window, Mode=FindAncestor}, Path=DataContext.ContentControl_GotKeyboardFocus }\""
                                                                                   +      "                     PassEventArgsToCommand=\"True\" />"
                                                                                  +  " </i:EventTrigger> "
                                                                                 +"     <i:EventTrigger EventName=\"GotFocus\">"
                                                                                 +    "   <cmd:EventToCommand Command=\"{Binding RelativeSource={RelativeSource AncestorType=Window, Mode=FindAncestor}, Path=DataContext.ContentControl_GotFocus }\""
                                                                                   +      "                     PassEventArgsToCommand=\"True\"/>"
                                                                                  +  " </i:EventTrigger>"
                                                                                 + " </i:Interaction.Triggers>  "
                                                                                  +"   <ContentControl.Style>"
                                                                                  +"        <Style TargetType=\"ContentControl\" >"
                                                                                  +"            <Style.Triggers>"
                                                                                    + "             <DataTrigger Binding=\"{Binding ElementType}\" Value=\"1\">"
                                                                                    +  "                  <Setter Property=\"ContentTemplate\" >   "
                                                                                    +  "                       <Setter.Value>   "
                                                                                    +  "                           <DataTemplate>   "
                                                                                     +"                            <Grid>"
                                                                                     +"                                <Grid.ColumnDefinitions>"
                                                                                     +"                                    <ColumnDefinition Width=\"*\"/>"
                                                                                     +"                                    <ColumnDefinition Width=\"auto\"/>"
                                                                                     +"                                </Grid.ColumnDefinitions>"
                                                                                  +"                               <telerik:RadComboBox ItemsSource=\"{Binding Fact.EnumItems}\""
                                                                                     + "                                SelectedValuePath=\"Key\""
                                                                                     + "                                DisplayMemberPath=\"Value\""
                                                                                     + $"                                 Visibility=\"{{Binding IsAbstract, Converter={{StaticResource InvertedBooleanToVisibilityConverter}}}}\" "
                                                                                    +$"                                 SelectedValue=\"{{Binding Path={{infrastructure:PathConstructor Fact.PastValues[(0)].Value,'{name}'}}}}\" />"
                                                                                    +"                                <Image Grid.Column=\"1\"  Width=\"16\" Height=\"16\" Margin=\"1\" HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" "
                                                                                   +$"                                       Visibility=\"{{Binding Path={{infrastructure:PathConstructor Fact.PastValues[(0)].IsVisibility_ToolTipText,'{name}'}}}}\""
                                                                                   +"                                        Source=\"Image/comment_1.png\"/>"
                                                                                    +"                            </Grid>"
                                                                                            +"       </DataTemplate>"
                                                                                      +"       </Setter.Value>"
                                                                                    +  "     </Setter>"
                                                                                   + "  </DataTrigger>"
                                                                                  + "   <DataTrigger Binding=\"{Binding ElementType}\" Value=\"2\" >   "
                                                                                    +  "      <Setter Property=\"ContentTemplate\" >    "
                                                                                    +  "            <Setter.Value>    "
                                                                                    +  "                <DataTemplate>  "
                                                                                 +"                   <Grid>"
                                                                                 +"                       <Grid.ColumnDefinitions>"
                                                                                 +"                           <ColumnDefinition Width=\"*\"/>"
                                                                                 +"                           <ColumnDefinition Width=\"auto\"/>"
                                                                                 +"                       </Grid.ColumnDefinitions>"
                                                                        +$"                            <telerik:RadDatePicker SelectedDate=\"{{Binding Path={{infrastructure:PathConstructor Fact.PastValues[(0)].Value,'{name}'}}, Mode=TwoWay, UpdateSourceTrigger=PropertyChanged}}\" HorizontalAlignment=\"Stretch\""
                                                                                     +"               Visibility=\"{Binding IsAbstract, Converter={StaticResource InvertedBooleanToVisibilityConverter}}\" />"
                                                                                     +"               <Image Grid.Column=\"1\"  Width=\"16\" Height=\"16\" Margin=\"1\" HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" "
                                                                    +$"                               Visibility=\"{{Binding Path={{infrastructure:PathConstructor Fact.PastValues[(0)].IsVisibility_ToolTipText,'{name}'}}}}\""
                                                                                 +"                  Source=\"Image/comment_1.png\"/>"
                                                                                 +"                    </Grid>"
                                                                                     +"      </DataTemplate>"
                                                                                     +"  </Setter.Value>"
                                                                                   + "   </Setter>"
                                                                                    + " </DataTrigger>"
                                                                                    +" <DataTrigger Binding=\"{Binding ElementType}\" Value=\"3\">   "
                                                                                    +  "     <Setter Property=\"ContentTemplate\" >    "
                                                                                    +  "         <Setter.Value>    "
                                                                                     +"              <DataTemplate>    "
                                                                                     +" <Grid>"
                                                                                     +"<Grid.ColumnDefinitions>"
                                                                                     +"    <ColumnDefinition Width=\"*\"/>"
                                                                                     +"    <ColumnDefinition Width=\"auto\"/>"
                                                                                     +"</Grid.ColumnDefinitions>"
                                                                        +$"                   <TextBox Height=\"30\" VerticalScrollBarVisibility=\"Auto\" AcceptsReturn=\"True\" ToolTip=\"{{Binding Path={{infrastructure:PathConstructor Fact.PastValues[(0)].Error,'{name}'}}}}\""
                                                                        +$"                       Text=\"{{Binding Path={{infrastructure:PathConstructor Fact.PastValues[(0)].Value,'{name}'}}, Mode=TwoWay, UpdateSourceTrigger=PropertyChanged, ValidatesOnExceptions=True,"
                                                                                    +"                                    ValidatesOnDataErrors=True, NotifyOnValidationError=True}\""
                                                                                    + "                        Visibility=\"{Binding IsAbstract, Converter={StaticResource InvertedBooleanToVisibilityConverter}}\" >"
                                                                                    + "                        <i:Interaction.Triggers>"
                                                                                    +"                             <i:EventTrigger EventName=\"LostFocus\">"
                                                                                    +"                                <cmd:EventToCommand Command=\"{Binding RelativeSource={RelativeSource AncestorType=Window, Mode=FindAncestor}, Path=DataContext.TextBoxInTree_LostFocus }\""
                                                                                      +"                              PassEventArgsToCommand=\"True\" />"
                                                                                     +"                         </i:EventTrigger> "
                                                                                     +"                         <i:EventTrigger EventName=\"PreviewLostKeyboardFocus\">"
                                                                                     +"                            <cmd:EventToCommand Command=\"{Binding RelativeSource={RelativeSource AncestorType=Window, Mode=FindAncestor}, Path=DataContext.TextBoxInTree_PreviewLostKeyboardFocus}\" PassEventArgsToCommand=\"True\" />"
                                                                                     +"                         </i:EventTrigger>    "
                                                                                     +"                      </i:Interaction.Triggers>  "
                                                                                     +"                   </TextBox>  "
                                                                                     +"                   <Image Grid.Column=\"1\"  Width=\"16\" Height=\"16\" Margin=\"1\" HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" "
                                                                    +$"                                   Visibility=\"{{Binding Path={{infrastructure:PathConstructor Fact.PastValues[(0)].IsVisibility_ToolTipText,'{name}'}}}}\""
                                                                                   +"                        Source=\"Image/comment_1.png\"/>"
                                                                                     +"          </Grid>"
                                                                                     +" </DataTemplate>"
                                                                                     +" </Setter.Value>"
                                                                                     +" </Setter>"
                                                                                   +"  </DataTrigger>"
                                                                                   +"  <DataTrigger Binding=\"{Binding ElementType}\" Value=\"4\" >   "
                                                                                   +"     <Setter Property=\"ContentTemplate\" >    "
                                                                                   +"         <Setter.Value>    "
                                                                                   +"             <DataTemplate>   "
                                                                                   +"                  <Grid>"
                                                                                   +"                      <Grid.ColumnDefinitions>"
                                                                                    +"                          <ColumnDefinition Width=\"*\"/>"
                                                                                    +"                         <ColumnDefinition Width=\"auto\"/>"
                                                                                    +"                     </Grid.ColumnDefinitions> "
                                                                                    +"                      <ex:PreviewTextBox HorizontalAlignment=\"Stretch\""
                                                                                    +"                          HorizontalContentAlignment=\"Right\""
                                                                                    +"                          Visibility=\"{Binding IsAbstract, Converter={StaticResource InvertedBooleanToVisibilityConverter}}\""
                                                                       +$"                             Text=\"{{Binding Path={{infrastructure:PathConstructor Fact.PastValues[(0)].Value,'{name}'}}, Mode=TwoWay, UpdateSourceTrigger=PropertyChanged}}\" TextAlignment=\"Right\" >"
                                                                                       +"                          "
                                                                                       +"                         <i:Interaction.Triggers> "
                                                                                        +"                            <i:EventTrigger EventName=\"PreviewTextChanged\">"
                                                                                        +"                                <cmd:EventToCommand Command=\"{Binding RelativeSource={RelativeSource AncestorType=Window, Mode=FindAncestor}, Path=DataContext.TextBox_PreviewTextChanged}\" PassEventArgsToCommand=\"True\"/>"
                                                                                        +"                            </i:EventTrigger>      "
                                                                                        +"                            <infrastructure:CommandManagerTrigger Event=\"PreviewExecuted\">"
                                                                                        +"                                <cmd:EventToCommand Command=\"{Binding RelativeSource={RelativeSource AncestorType=Window, Mode=FindAncestor}, Path=DataContext.RadNumericUpDown_PreviewExecuted}\" PassEventArgsToCommand=\"True\"/>"
                                                                                        +"                            </infrastructure:CommandManagerTrigger>"
                                                                                        +"                                <i:EventTrigger EventName=\"PreviewLostKeyboardFocus\">"
                                                                                        +"                                    <cmd:EventToCommand Command=\"{Binding RelativeSource={RelativeSource AncestorType=Window, Mode=FindAncestor}, Path=DataContext.TextBox_PreviewTextBox_LostFocus}\" PassEventArgsToCommand=\"True\" />"
                                                                                        +"                                      </i:EventTrigger>"
                                                                                         +"                        <i:EventTrigger EventName=\"PreviewKeyDown\">"
                                                                                          +"                          <cmd:EventToCommand"
                                                                                       +"                                           Command=\"{Binding RelativeSource={RelativeSource AncestorType=Window, Mode=FindAncestor}, Path=DataContext.RadNumericUpDown_PreviewKeyDown }\""
                                                                                      +"                                      PassEventArgsToCommand=\"True\"/>"
                                                                                       +"                         </i:EventTrigger>"
                                                                                        +"                         <i:EventTrigger EventName=\"PreviewMouseWheel\">"
                                                                                       +"                             <cmd:EventToCommand"
                                                                                       +"                                           Command=\"{Binding RelativeSource={RelativeSource AncestorType=Window, Mode=FindAncestor}, Path=DataContext.RadNumericUpDown_PreviewMouseWheel }\""
                                                                                      +"                                       PassEventArgsToCommand=\"True\" />"
                                                                                        +"                         </i:EventTrigger>"
                                                                                        +"                     </i:Interaction.Triggers>"
                                                                                        +"                   </ex:PreviewTextBox>    "
                                                                                        +"                 <Image Grid.Column=\"1\"  Width=\"16\" Height=\"16\" Margin=\"1\" HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" "
                                                                       +$"                                    Visibility=\"{{Binding Path={{infrastructure:PathConstructor Fact.PastValues[(0)].IsVisibility_ToolTipText,'{name}'}}}}\""
                                                                                        +"                        Source=\"Image/comment_1.png\"/>"
                                                                                        +"                 </Grid> "
                                                                               +"           </DataTemplate>     "
                                                                               +"           </Setter.Value>     "
                                                                               +"       </Setter>     "
                                                                               +"   </DataTrigger>     "
                                                                               +"   <DataTrigger Binding=\"{Binding ElementType}\" Value=\"5\" >        "
                                                                               +"       <Setter Property=\"ContentTemplate\" >         "
                                                                               +"            <Setter.Value>         "
                                                                               +"                <DataTemplate>         "
                                                                               +"                   <Grid>"
                                                                               +"                      <Grid.ColumnDefinitions>"
                                                                               +"                          <ColumnDefinition Width=\"*\"/>"
                                                                               +"                          <ColumnDefinition Width=\"auto\"/>"
                                                                               +"                      </Grid.ColumnDefinitions> "
                                                                               +"                       <ex:PreviewTextBox HorizontalAlignment=\"Stretch\""
                                                                               +"                      HorizontalContentAlignment=\"Right\""
                                                                               +"                      Visibility=\"{Binding IsAbstract, Converter={StaticResource InvertedBooleanToVisibilityConverter}}\""
                                                                   +$"                         Text=\"{{Binding Path={{infrastructure:PathConstructor Fact.PastValues[(0)].Value,'{name}'}}, Mode=TwoWay, UpdateSourceTrigger=PropertyChanged}}\" TextAlignment=\"Right\" >"
                                                                                    +"                      "
                                                                                    +"                      <i:Interaction.Triggers> "
                                                                                    +"                          <i:EventTrigger EventName=\"PreviewTextChanged\">"
                                                                                    +"                              <cmd:EventToCommand Command=\"{Binding RelativeSource={RelativeSource AncestorType=Window, Mode=FindAncestor}, Path=DataContext.TextBox_PreviewIntegerTextChanged}\" PassEventArgsToCommand=\"True\"/>"
                                                                                    +"                          </i:EventTrigger>      "
                                                                                    +"                          <infrastructure:CommandManagerTrigger Event=\"PreviewExecuted\">"
                                                                                    +"                              <cmd:EventToCommand Command=\"{Binding RelativeSource={RelativeSource AncestorType=Window, Mode=FindAncestor}, Path=DataContext.RadNumericUpDown_PreviewExecuted}\" PassEventArgsToCommand=\"True\"/>"
                                                                                    +"                          </infrastructure:CommandManagerTrigger>"
                                                                                    +"                          <i:EventTrigger EventName=\"PreviewKeyDown\">"
                                                                                     +"                          <cmd:EventToCommand"
                                                                                   +"                                           Command=\"{Binding RelativeSource={RelativeSource AncestorType=Window, Mode=FindAncestor}, Path=DataContext.RadNumericUpDown_PreviewKeyDown }\""
                                                                                  +"                                      PassEventArgsToCommand=\"True\" />"
                                                                                    +"                         </i:EventTrigger>"
                                                                                    +"                       <i:EventTrigger EventName=\"PreviewLostKeyboardFocus\">"
                                                                                    +"                            <cmd:EventToCommand Command=\"{Binding RelativeSource={RelativeSource AncestorType=Window, Mode=FindAncestor}, Path=DataContext.TextBox_PreviewTextBox_LostFocus}\" PassEventArgsToCommand=\"True\" />"
                                                                                    +"                              </i:EventTrigger>"
                                                                                    +"                        <i:EventTrigger EventName=\"PreviewMouseWheel\">"
                                                                                     +"                            <cmd:EventToCommand"
                                                                                   +"                                           Command=\"{Binding RelativeSource={RelativeSource AncestorType=Window, Mode=FindAncestor}, Path=DataContext.RadNumericUpDown_PreviewMouseWheel }\""
                                                                                  +"                                      PassEventArgsToCommand=\"True\" />"
                                                                                    +"                         </i:EventTrigger>"
                                                                                    +"                     </i:Interaction.Triggers>"
                                                                                    +"                   </ex:PreviewTextBox>  "
                                                                                    +"                    <Image Grid.Column=\"1\"  Width=\"16\" Height=\"16\" Margin=\"1\" HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" "
                                                                     +$"                                Visibility=\"{{Binding Path={{infrastructure:PathConstructor Fact.PastValues[(0)].IsVisibility_ToolTipText,'{name}'}}}}\""
                                                                                   +"                        Source=\"Image/comment_1.png\"/>"
                                                                                    +"                </Grid>    "
                                                                                    +"               </DataTemplate>    "
                                                                                   +"         </Setter.Value>    "
                                                                                   +"     </Setter>  "
                                                                                    +"    </DataTrigger>   "
                                                                                     +"   <DataTrigger Binding=\"{Binding ElementType}\" Value=\"6\" >   "
                                                                                   +"       <Setter Property=\"ContentTemplate\" >    "
                                                                                   +"        <Setter.Value>    "
                                                                                   +"            <DataTemplate>  "
                                                                                   +"              <Grid>"
                                                                                   +"                  <Grid.ColumnDefinitions>"
                                                                                   +"                      <ColumnDefinition Width=\"*\"/>"
                                                                                   +"                      <ColumnDefinition Width=\"auto\"/>"
                                                                                  +"                   </Grid.ColumnDefinitions>"
                                                                  +$"                              <telerik:RadDateTimePicker DisplayFormat=\"Long\" SelectedValue=\"{{Binding Path={{infrastructure:PathConstructor Fact.PastValues[(0)].Value,'{name}'}}, Mode=TwoWay, UpdateSourceTrigger=PropertyChanged}}\" HorizontalAlignment=\"Stretch\""
                                                                               +"                   Visibility=\"{Binding IsAbstract, Converter={StaticResource InvertedBooleanToVisibilityConverter}}\" />"
                                                                                    + "                    <Image Grid.Column=\"1\"  Width=\"16\" Height=\"16\" Margin=\"1\" HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" "
                                                                  +$"                                     Visibility=\"{{Binding Path={{infrastructure:PathConstructor Fact.PastValues[(0)].IsVisibility_ToolTipText,'{name}'}}}}\""
                                                                                   +"                        Source=\"Image/comment_1.png\"/>"
                                                                                   +"                  </Grid>"
                                                                                   +"          </DataTemplate>"
                                                                                  +"       </Setter.Value>"
                                                                                  +"   </Setter>"
                                                                                  +"          </DataTrigger>                                       "
                                                                                  +"          </Style.Triggers>    "
                                                                                  +"           </Style>"
                                                                                 +"      </ContentControl.Style>"
                                                                                 +"   <ToolTipService.ToolTip>"
                                                                                 +"           <ToolTip>"
                                                                                 +"               <StackPanel Orientation=\"Horizontal\">"
                                                                                  +"                  <TextBlock Text=\"Примечание: \"/>"
                                                                     +$"                             <TextBlock Text=\"{{Binding Path={{infrastructure:PathConstructor Fact.PastValues[(0)].ToolTipText,'{name}'}}}}\" />"
                                                                                 +"               </StackPanel>"
                                                                                 +"           </ToolTip>"
                                                                                 +"       </ToolTipService.ToolTip>"
                                                                                 +" </ContentControl>"
                                                                                + "</DataTemplate>"))) as DataTemplate;

        }

        /// <summary>
        /// Passes the command parameter through unchanged. The shared routine treats a string as
        /// the name of the file to edit, and anything else, null included, as a request to add a
        /// new file.
        /// </summary>
        private void EditFileToPackageCommandExecute(object param)
        {
            AddEditFileToPackageCommandExecute(param);
        }


        /// <summary>
        /// Shows a modal dialog around a PackageFilesControlViewModel and wires the view model's
        /// success and reject callbacks to the window's result. The view model does the file work
        /// itself. This method only reacts to a successful result by raising the package change
        /// flags, so that closing or reopening later offers to save.
        /// </summary>
        private void AddEditFileToPackageCommandExecute(object param)
        {
            // Any exception while building or showing the dialog is caught below, shown to the
            // user and logged. The change flags are then left as they were.
            try
            {
                // Starts as edit mode. Only a non-string parameter switches it to add mode below.
                bool addFlag = false;
                // Stays null in add mode, when no package or file list is loaded, or when no file
                // has the given name. In the last two cases the dialog opens in edit mode with no
                // file to edit.
                FileItem fileToEdit = null;
                // The type test alone decides the mode: an empty string still counts as an edit
                // request.
                if (param is string)
                {
                    // The null-conditional check lets an edit request arrive with no package open
                    // without throwing; fileToEdit then stays null.
                    if (Package?.Files != null)
                    {
                        string fileName = (string)param;
                        // Picks the first file whose Name equals the parameter under ordinal,
                        // case-sensitive string equality. If names repeat, only the first such
                        // file is edited.
                        fileToEdit = Package.Files.FirstOrDefault(x => x.Name == fileName);
                    }
                }
                else
                {
                    // Reached for null and for any non-string parameter, which is how
                    // AddFileToPackageCommandExecute requests add mode.
                    addFlag = true;                    
                }

                // IsNew and FileEdit are set in the object initializer, so the view model already
                // knows its mode and file when the control receives it.
                var windowContent = new PackageFileControl(new PackageFilesControlViewModel() { IsNew = addFlag, FileEdit = fileToEdit });

                // MinHeight and MaxHeight are both 140, so SizeToContent on height cannot make the
                // window taller or shorter than that. The width starts at 320, has no maximum, and
                // the user may only widen it.
                WindowWithButtonHelp window = new WindowWithButtonHelp
                {
                    ShowInTaskbar = true,
                    Topmost = false,
                    WindowState = WindowState.Normal,
                    MinHeight = 140,
                    Width = 320,
                    MinWidth = 320,
                    MaxHeight = 140,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Content = windowContent,
                    Title = addFlag ? "Добавление файла" : "Редактирование файла",
                    SizeToContent = SizeToContent.Height,

                };

                (window.Content as PackageFileControl).HorizontalAlignment = HorizontalAlignment.Stretch;
                (window.Content as PackageFileControl).VerticalAlignment = VerticalAlignment.Stretch;

                ((PackageFilesControlViewModel)((PackageFileControl)window.Content).DataContext).RejectAction = () =>
                {
                    // Setting DialogResult on a window opened with ShowDialog ends the modal loop
                    // with false, so the caller below skips raising the change flags.
                    window.DialogResult = false;
                    window.Close();
                };

                ((PackageFilesControlViewModel)((PackageFileControl)window.Content).DataContext).SuccessAction = () =>
                {
                        // A true result is the only outcome that makes the code after ShowDialog
                        // mark the package as changed.
                        window.DialogResult = true;
                        // Ends the dialog after the result is set, so ShowDialog returns true to
                        // the caller.
                        window.Close();
                };
                // Runs from the window's help button. It only explains the form's purpose and
                // inputs, and does not affect the dialog result.
                window.HelpAction = () =>
                {
                    // SingleOrDefault picks the one active window as the message box owner. It
                    // throws if more than one window reports IsActive, and that throw is caught by
                    // the outer handler.
                    MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive == true),
                                    "Форма предназначена для загрузки дополнительных файлов в проект.\r\n" +
                                        "Для добавления дополнительного файла следует указать путь к файлу, а также указать его описание(при необходимости).\r\n",
                                    "Подсказка", MessageBoxButton.OK,
                                   MessageBoxImage.Asterisk);

                };
                // Owning the dialog by the currently active window keeps it above that window. If
                // no window is active, Owner is set to null and the dialog is unowned.
                window.Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive == true);
                // Blocks until one of the view model callbacks sets DialogResult, or the user
                // closes the window another way, which yields false.
                var dialogResult = window.ShowDialog();
                // Only an explicit true counts. False and null both leave the package flags
                // unchanged.
                if (dialogResult == true)
                {
                    string packagePath = Package.PathForPackage;
                    // Both flags are raised. OpenPackageCommandExecute checks either one before
                    // offering to save the package it is about to close.
                    Package.ChangesInTreeWereMade = true;
                    Package.ChangesInPackageWereMade = true;
                }
            }
            catch (Exception exp)
            {
                // The exception is not rethrown, so the command returns normally after the user is
                // told and the error is logged.
                MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive == true),
                                    "Ошибка при добавлении нового файла.",
                                    "Ошибка!", MessageBoxButton.OK,
                                    MessageBoxImage.Error);
                // The exception object is passed to the logger, so its details are recorded
                // alongside the fixed message.
                Logger.Log.Error("Ошибка при добавлении нового файла.", exp);

            }

        }

        /// <summary>
        /// Entry point for adding a file. Passing null forces add mode in the shared routine.
        /// </summary>
        private void AddFileToPackageCommandExecute()
        {
            AddEditFileToPackageCommandExecute(null);
        }


        /// <summary>
        /// Always replaces Settings with a fresh SettingInfo, then overwrites it with the copy
        /// deserialized from the machine-scoped isolated store. A missing file, an unreadable store
        /// or malformed content throws inside the try and is swallowed. Settings then keeps the
        /// fresh default, so any previously held value is discarded either way.
        /// </summary>
        private void GetLocalProgramSettings()
        {
            // The machine store for this assembly is shared by all user accounts on the computer.
            // SetLocalProgramSettings uses the same store and the same file name, which is what
            // lets the two methods round-trip.
            using (var isoStore = IsolatedStorageFile.GetMachineStoreForAssembly())
            {
                // Assigned before the read, so every failure path below still leaves a usable
                // default object instead of null.
                Settings = new SettingInfo();
                // Any failure is deliberately ignored here. Reading settings must never block the
                // caller.
                try
                {
                    // FileMode.Open throws when the settings file has never been written, which
                    // sends a first run into the empty catch.
                    using (var isoStream = new IsolatedStorageFileStream("CB.XBRL_Converter_Settings",
                                                                    FileMode.Open, isoStore))
                    {
                        // The serializer's root type must match the one SetLocalProgramSettings
                        // writes with, or ReadObject throws and the default stays.
                        var serializer = new DataContractSerializer(typeof(SettingInfo));
                        // The cast replaces the default with whatever the file contains. The
                        // members that SettingInfo's data contract leaves out of the file keep
                        // their default values.
                        Settings = (SettingInfo)serializer.ReadObject(isoStream);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Writes the current Settings to the same isolated-storage file the loader reads,
        /// replacing any earlier copy. Unlike the loader, it catches nothing, so storage or
        /// serialization errors reach the caller.
        /// </summary>
        internal void SetLocalProgramSettings()
        {
            // Same machine-wide store as the loader. Changes written by one account are what the
            // next account reads.
            using (var isoStore = IsolatedStorageFile.GetMachineStoreForAssembly())
            {
                // FileMode.Create truncates an existing file, so a shorter payload leaves no
                // trailing bytes from the previous save, and ReadObject later sees one clean
                // document.
                using (var isoStream = new IsolatedStorageFileStream("CB.XBRL_Converter_Settings",
                                                            FileMode.Create, isoStore))
                {
                    // Uses the same contract type as the reader. Renaming or restructuring
                    // SettingInfo's data members changes what older saved files can restore.
                    var serializer = new DataContractSerializer(typeof(SettingInfo));
                    serializer.WriteObject(isoStream, Settings);
                }
            }
        }

  
        /// <summary>
        /// Attaches ScrollViewer_ScrollChanged to the first GridViewScrollViewer inside the tree
        /// list. Each call adds another subscription, so calling it twice makes the handler run
        /// twice per scroll event.
        /// </summary>
        private void ActivateScroll()
        {
            // ChildrenOfType walks the visual tree. Before _radTreeListView has been loaded and
            // had its template applied, nothing is found.
            GridViewScrollViewer scrollViewer = _radTreeListView.ChildrenOfType<GridViewScrollViewer>().FirstOrDefault();
            // When no scroll viewer exists yet, the method quietly does nothing, and a later call
            // is needed to hook scrolling.
            if (scrollViewer != null)
            {
                scrollViewer.ScrollChanged += new ScrollChangedEventHandler(ScrollViewer_ScrollChanged);
            }

        }

        /// <summary>
        /// Command handler for opening a .pkg file. The parameter must be the RadTreeListView to
        /// fill. With a package already open, it confirms the close, offers to save unsaved
        /// changes, closes the old package and only then shows the file picker. Without an open
        /// package, it shows the picker directly and hands the choice to TryLoadPackage. The
        /// selected name is kept in Settings at the end.
        /// </summary>
        private void OpenPackageCommandExecute(object param)
        {
            // The CSV load log is cleared before the parameter check, so even a call that returns
            // early empties it.
            LstLogLoadCsv.Clear();
            RadTreeListView lTree;
            // The tree must come in as the command parameter; the code checks this before touching
            // Settings or any package state.
            if (param != null)
            {
                // A direct cast: a parameter that is not a RadTreeListView throws
                // InvalidCastException, and nothing in this method catches it.
                lTree = (RadTreeListView)param;
            }
            else
            {
                // Without a tree to fill there is nothing to load into, so the call ends here.
                return;
            }
            // Stays empty when no folder was stored, which selects the drive fallback below.
            string lastFolderPacket = string.Empty;

            // Settings are read from isolated storage only while they are still null. Later opens
            // reuse the in-memory object and its last recorded path.
            if (Settings == null)
            {
                // After this call Settings holds either the deserialized object or a fresh
                // default.
                GetLocalProgramSettings();
            }

            // If the deserialized object itself is null, the whole open is skipped, including the
            // file picker.
            if (Settings != null)
            {
                // Null and empty stored paths both leave lastFolderPacket empty.
                if (!string.IsNullOrEmpty(Settings.LastFolderPacketPath))
                {
                    lastFolderPacket = Settings.LastFolderPacketPath;
                }

                // Collapses each doubled backslash to one. A stored value with doubled separators
                // such as C:\\Data\\Pkg becomes C:\Data\Pkg.
                string initialDirectory = lastFolderPacket.Replace("\\\\", "\\");
                // A whitespace-only value counts as missing and falls back to the root of drive C.
                if (string.IsNullOrWhiteSpace(initialDirectory))
                {
                    // The fallback start folder for the picker when nothing usable was stored.
                    lastFolderPacket = "C:\\";
                }
                else if (initialDirectory.StartsWith("\\"))
                {
                    // Restores the network-path prefix that the replace above halved. A stored
                    // \\server\share becomes \server\share after the replace, and this branch adds
                    // one backslash to give \\server\share again.
                    lastFolderPacket = @"\" + initialDirectory;
                }
                else
                {
                    // A local path is used as collapsed.
                    lastFolderPacket = initialDirectory;
                }

                // Single selection, with a filter limited to .pkg files. InitialDirectory is only
                // a starting point, and the user can still browse anywhere.
                OpenFileDialog fileDialog = new OpenFileDialog()
                {
                    Multiselect = false,
                    InitialDirectory = lastFolderPacket,
                    Filter = "Пакет отчетности Конвертера|*.pkg;"
                };


                // An open package has to be closed before another is loaded, so the user confirms
                // before anything is changed.
                if (Package != null)
                {
                    // The message names the current package so the user knows which one will be
                    // closed.
                    var result = MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive == true),
                             string.Format("При открытии пакета из файла  ,\r\nтекущий открытый пакет \"{0}\" будет закрыт.\r\nОткрыть?", Package.Name),
                             "Открытие нового пакета",
                             MessageBoxButton.OKCancel,
                             MessageBoxImage.Warning);
                    // Cancel on this first prompt leaves the current package open and skips the
                    // file picker.
                    if (result == MessageBoxResult.OK)
                    {
                        // Defaults to Yes, so a package without unsaved changes goes straight to
                        // closing with no save prompt and no save.
                        var messageResult = MessageBoxResult.Yes;
                        // Either change flag triggers the save prompt, including the flags raised
                        // by the add/edit file dialog.
                        if (Package.ChangesInPackageWereMade || Package.ChangesInTreeWereMade)
                        {
                            // Three choices: Yes saves and continues, No continues without saving,
                            // Cancel stops the open.
                            messageResult = MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive == true),
                            string.Format("Пакет \"{0}\" не сохранен, сохранить? ", Package.Name),
                            "Сохранение пакета",
                            MessageBoxButton.YesNoCancel,
                            MessageBoxImage.Warning);
                            if (messageResult == MessageBoxResult.Yes)
                            {
                                // Saving finishes before ClosePackageOperations runs below, so the
                                // saved data comes from the package still in memory.
                                SavePackage();
                            }
                        }

                        // Cancel on the save prompt aborts the whole open and keeps the current
                        // package loaded.
                        if (messageResult == MessageBoxResult.Cancel)
                        {
                            // Returning here also skips recording a path in Settings.
                            return;
                        }

                        // The current package is closed before the file picker appears, so
                        // cancelling the picker leaves no package open.
                        ClosePackageOperations();

                        if (messageResult != MessageBoxResult.Cancel)
                        {

                            // Starts false, so a picker that throws is handled exactly like a
                            // cancelled one.
                            bool? dialogResult = false;
                            try
                            {
                                // The picker is shown without an owner, and it returns true only
                                // when the user confirms a file.
                                dialogResult = fileDialog.ShowDialog();
                            }
                            catch (Exception exp)
                            {
                                // Resets the result after a failure so that nothing is loaded.
                                dialogResult = false;
                                // The failure is logged under the method name and reported to the
                                // user, who can simply run the command again.
                                Logger.Log.Error("OpenPackageCommandExecute", exp);
                                MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive == true),
                                    "В процессе открытия окна выбора пакета произошла ошибка. Попробуйте повторить попытку.",
                                    "Ошибка",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error);

                            }
                            // HasValue guards a null result. Only an explicit true loads the file.
                            if (dialogResult.HasValue && dialogResult.Value == true)
                            {
                                if (ListFootNotes != null)
                                {
                                    // Footnotes from the closed package are discarded before the
                                    // new one loads.
                                    ListFootNotes.Clear();
                                }
                                // Loads the package from the chosen file. Package may still be
                                // null afterwards if loading fails, hence the checks that follow.
                                LoadPackageCommandExecute(fileDialog.FileName);
                                // Only a successfully loaded package gets its folder recorded and
                                // its tree built.
                                if (Package != null)
                                {
                                    // PathForPackage keeps the folder that contains the .pkg file,
                                    // not the file path itself.
                                    Package.PathForPackage = Path.GetDirectoryName(fileDialog.FileName);
                                    // Builds the tree asynchronously from the package's XSD entry
                                    // point, into the tree passed as the command parameter.
                                    GetAsyncTreeViewElements(Package.XsdPointEntryName, false, false, lTree, null);
                                }

                                // The isPastPeriodsColumnsAdded flag keeps the past-period columns
                                // from being added more than once across opens.
                                if (!isPastPeriodsColumnsAdded && Package != null)
                                {
                                    // The columns go to the _radTreeListView field, which is not
                                    // necessarily the lTree that received the tree elements.
                                    AddColumnsForAllPastPeriods(_radTreeListView);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // With no package open there is nothing to confirm or save, so the picker is
                    // shown directly.
                    bool? dialogResult = false;
                    // Same error handling as the branch above: a picker failure is logged,
                    // reported and treated as cancel.
                    try
                    {
                        dialogResult = fileDialog.ShowDialog();
                    }
                    catch (Exception exp)
                    {
                        dialogResult = false;
                        Logger.Log.Error("OpenPackageCommandExecute", exp);
                        MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive == true),
                            "В процессе открытия окна выбора пакета произошла ошибка. Попробуйте повторить попытку.",
                            "Ошибка",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);

                    }

                    // Only an explicit true from the picker leads to a load.
                    if (dialogResult.HasValue && dialogResult.Value == true)
                    {
                        // TryLoadPackage receives the tree from the parameter, no output XBRL file
                        // name, and both old change flags as false.
                        TryLoadPackage(fileDialog.FileName, lTree, null, false, false);
                    }

                }

                // Stores the picker's FileName in memory. It reaches isolated storage only when
                // SetLocalProgramSettings is called.
                Settings.LastFolderPacketPath = fileDialog.FileName;
            }
        }

        /// <summary>
        /// Overload for callers that hold no tree reference. It loads into the view model's own
        /// _radTreeListView field and passes the other arguments through unchanged.
        /// </summary>
        public void TryLoadPackage(string path, string outXBRLFileName, bool changesInTreeWereMadeOld, bool changesInPackageWereMadeOld)
        {
            // The four-argument call forwards the output file name and both old change flags in
            // the same order as the fuller overload expects them.
            TryLoadPackage(path, _radTreeListView, outXBRLFileName, changesInTreeWereMadeOld, changesInPackageWereMadeOld);

        }


    }
}
