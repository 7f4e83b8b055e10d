/*
 * Code-behind for a WPF page that edits calibration, validation and temperature calibration tables
 * held in an XML configuration bound as the page's DataContext. Grid add, cancel and delete events
 * create or remove XML-backed row objects and keep the remaining rows numbered 1..n. Start and
 * Stop buttons run one row's procedure at a time: starting sets OperationInProgress and disables
 * the grid's other rows, and stopping re-enables them and stamps a date on the configuration.
 * Other handlers load and save the configuration, export the grids to files, pick an alternate
 * save folder and run a frequency sweep. The page copies resonant frequency and phase from the
 * configuration into its own properties whenever they may have changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Xml;
using System.Xml.Linq;
using System.IO;

using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using PelvaDor.Parameters;

namespace PelvaDor
{
    /// <summary>
    /// Interaction logic for CalibrationPage.xaml
    /// </summary>
    public partial class CalibrationPage : Page
    {
        /// <summary>
        /// Set while a calibration, validation or temperature procedure is running; Page_Loaded
        /// resets it and the Stop handlers clear it.
        /// </summary>
        public static readonly DependencyProperty OperationInProgressProperty =
            DependencyProperty.Register(
                "OperationInProgress",
                typeof(bool),
                typeof(CalibrationPage),
                new UIPropertyMetadata(false)
            );       

        /// <summary>
        /// Reads and writes go through the dependency property so that bindings see each change.
        /// </summary>
        public bool OperationInProgress
        {
            get { return (bool)GetValue(OperationInProgressProperty); }
            set { SetValue(OperationInProgressProperty, value); }
        }

        /// <summary>
        /// Page-side copy of the configuration's resonant frequency. It is refreshed on DataContext
        /// change, after a file load and after a successful sweep, not continuously. Its default of
        /// 0.0 is what SweepButton_Click treats as no earlier sweep.
        /// </summary>
        public static readonly DependencyProperty ResonantFrequencyProperty =
            DependencyProperty.Register(
                "ResonantFrequency",
                typeof(double),
                typeof(CalibrationPage),
                new UIPropertyMetadata(0.0)
            );

        public double ResonantFrequency
        {
            get { return (double)GetValue(ResonantFrequencyProperty); }
            set { SetValue(ResonantFrequencyProperty, value); }
        }

        /// <summary>
        /// Page-side copy of the configuration's resonant phase, refreshed at the same points as
        /// ResonantFrequency; it keeps its 1000.0 default until a configuration supplies a value.
        /// </summary>
        public static readonly DependencyProperty ResonantPhaseProperty =
            DependencyProperty.Register(
                "ResonantPhase",
                typeof(double),
                typeof(CalibrationPage),
                new UIPropertyMetadata(1000.0)
            );

        public double ResonantPhase
        {
            get { return (double)GetValue(ResonantPhaseProperty); }
            set { SetValue(ResonantPhaseProperty, value); }
        }

        /// <summary>
        /// Primary save and load folder: a subfolder of the user's personal documents folder.
        /// ReadPCButton_Click reads only from here, while SavePCButton_Click writes here first and
        /// then to the alternate folder.
        /// </summary>
        public readonly string CalibrationFolder =
            Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\VT700 Calibrations";

        /// <summary>
        /// Registry value that holds the optional second save folder. Every read of StringValue is
        /// wrapped in a try block, and a failed read is treated as no folder set.
        /// </summary>
        RegistryValue AltFolderPath = new RegistryValue()
        {
            KeyRoot = @"HKEY_LOCAL_MACHINE\Software\Galvanic Applied Sciences\Zensania Config VT700",
            KeyValue = "AlternateVaultFolder"
        };

        /// <summary>
        /// Last current-loop calibration state sent to the configuration. Handlers compare against
        /// it so SetCurrentLoopCalibrationEnabled is called only when the state actually changes.
        /// </summary>
        private bool CurrentLoopCalibrationEnabled = false;

        public CalibrationPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The row created by the most recent AddingNewDataItem. RowEditEnded uses it to tell a
        /// cancelled new row, which must be removed, from a cancelled edit of an existing row,
        /// which must stay.
        /// </summary>
        VT700Configuration.Calibration calRowBeingInserted = null;

        /// <summary>
        /// Creates the XML element for a new calibration row and hands the grid a Calibration
        /// object wrapped around it. Nothing happens if there is no bound configuration or no
        /// Calibration element.
        /// </summary>
        private void DisplayCalibrationGrid_AddingNewDataItem(object sender, GridViewAddingNewEventArgs e)
        {
            VT700Configuration configData = DataContext as VT700Configuration;
            if (configData != null)
            {
                XElement calElement = configData.Configuration.Document.Root.Element(configData.vtns + "Calibration");
                if (calElement != null)
                {
                    XElement rowElement = new XElement(configData.vtns + "CalibrationValue");
                    // The index is the count of every child element plus one, so with three
                    // existing rows the new row gets Index 4.
                    rowElement.SetAttributeValue("Index", calElement.Elements().Count() + 1);
                    rowElement.SetAttributeValue("LotNumber", 0);
                    rowElement.SetAttributeValue("Value", 0.0);
                    // The element is added to the document before the user commits the row, so a
                    // cancelled insert has to be undone explicitly in RowEditEnded.
                    calElement.Add(rowElement);

                    calRowBeingInserted = new VT700Configuration.Calibration(configData, rowElement);
                    e.NewObject = calRowBeingInserted;

                    // Editing starts in the second column.
                    DisplayCalibrationGrid.CurrentColumn = DisplayCalibrationGrid.Columns[1];
                }
            }
        }

        /// <summary>
        /// Handles every outcome of a row edit. Only a cancelled edit of the row just inserted is
        /// removed from the configuration.
        /// </summary>
        private void DisplayCalibrationGrid_RowEditEnded(object sender, GridViewRowEditEndedEventArgs e)
        {
            if (e.EditAction == GridViewEditAction.Cancel)
            {
                VT700Configuration.Calibration calObj = e.Row.Item as VT700Configuration.Calibration;

                if ((calObj != null) && (calObj == calRowBeingInserted))
                {
                    calObj.Remove();
                }
            }

            // Cleared on commit as well as cancel, so a later cancelled edit of an existing row
            // cannot match and remove it.
            calRowBeingInserted = null;
        }

        VT700Configuration.Validation valRowBeingInserted = null;

        /// <summary>
        /// Same scheme as the calibration grid: a ValidationValue element with Index equal to the
        /// child count plus one, LotNumber 0 and Viscosity 0.0 is added at once, and the new
        /// wrapper is remembered for a possible cancel.
        /// </summary>
        private void DisplayValidationGrid_AddingNewDataItem(object sender, GridViewAddingNewEventArgs e)
        {
            VT700Configuration configData = DataContext as VT700Configuration;
            if (configData != null)
            {
                XElement valElement = configData.Configuration.Document.Root.Element(configData.vtns + "Validation");
                if (valElement != null)
                {
                    XElement rowElement = new XElement(configData.vtns + "ValidationValue");
                    rowElement.SetAttributeValue("Index", valElement.Elements().Count() + 1);
                    rowElement.SetAttributeValue("LotNumber", 0);
                    rowElement.SetAttributeValue("Viscosity", 0.0);
                    valElement.Add(rowElement);

                    valRowBeingInserted = new VT700Configuration.Validation(configData, rowElement);
                    e.NewObject = valRowBeingInserted;

                    DisplayValidationGrid.CurrentColumn = DisplayValidationGrid.Columns[1];
                }
            }
        }

        /// <summary>
        /// Removes the validation row only when the cancelled row is the one just inserted, and
        /// clears the tracker on every outcome.
        /// </summary>
        private void DisplayValidationGrid_RowEditEnded(object sender, GridViewRowEditEndedEventArgs e)
        {
            if (e.EditAction == GridViewEditAction.Cancel)
            {
                VT700Configuration.Validation valObj = e.Row.Item as VT700Configuration.Validation;

                if ((valObj != null) && (valObj == valRowBeingInserted))
                {
                    valObj.Remove();
                }
            }

            valRowBeingInserted = null;
        }

        /// <summary>
        /// Clears any leftover running state each time the page is loaded.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            OperationInProgress = false;
        }       

        /// <summary>
        /// Turns current-loop calibration on when the current-loop tab becomes selected and off
        /// when it stops being selected. The comparison with the cached flag means repeated
        /// SelectionChanged events with no real tab change cause no calls.
        /// </summary>
        private void PageTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            VT700Configuration configData = DataContext as VT700Configuration;
            if ((configData != null) && (CurrentLoopCalibrationEnabled != CurrentLoopTab.IsSelected))
            {
                configData.SetCurrentLoopCalibrationEnabled(CurrentLoopTab.IsSelected);
                CurrentLoopCalibrationEnabled = CurrentLoopTab.IsSelected;
            }
        }

        /// <summary>
        /// Takes the frequency and phase of a newly bound configuration. If the new DataContext is
        /// not a configuration, the old values stay.
        /// </summary>
        private void CalibrationPageInstance_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            VT700Configuration configData = e.NewValue as VT700Configuration;
            if (configData != null)
            {
                ResonantFrequency = configData.ResonantFrequency;
                ResonantPhase = configData.ResonantPhase;
            }
        }

        /// <summary>
        /// Hiding the page always switches current-loop calibration off. Showing it again switches
        /// calibration back on only if the current-loop tab is still selected, so the state sent to
        /// the configuration follows what the user can see.
        /// </summary>
        private void CalibrationPageInstance_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            VT700Configuration configData = this.DataContext as VT700Configuration;
            if (configData != null)
            {
                if (!this.IsVisible && CurrentLoopCalibrationEnabled)
                {
                    // Screen be hidden and switched off current loop calibration
                    CurrentLoopCalibrationEnabled = false;
                    configData.SetCurrentLoopCalibrationEnabled(CurrentLoopCalibrationEnabled);
                }
                else if (this.IsVisible && !CurrentLoopCalibrationEnabled && CurrentLoopTab.IsSelected)
                {
                    // The screen being shown and not switched on current loop calibration and the current has the current loop tab selected
                    CurrentLoopCalibrationEnabled = true;
                    configData.SetCurrentLoopCalibrationEnabled(CurrentLoopCalibrationEnabled);
                }
            }
        }

        /// <summary>
        /// Cancels the deletion when the grid shows one row or none, so a delete cannot leave a
        /// grid that had rows empty.
        /// </summary>
        private void DisplayCalibrationGrid_Deleting(object sender, GridViewDeletingEventArgs e)
        {
            e.Cancel = DisplayCalibrationGrid.Items.Count <= 1;
        }

        private void DisplayValidationGrid_Deleting(object sender, GridViewDeletingEventArgs e)
        {
            // The temperature grids share this handler, so the rows counted are the sender's.
            e.Cancel = ((RadGridView)sender).Items.Count <= 1;
        }

        /// <summary>
        /// Runs after the grid has removed the rows. Each deleted row is removed from the
        /// configuration, and the rows left are renumbered from their grid position. For example,
        /// deleting row 2 of 4 turns indices 1, 3, 4 into 1, 2, 3.
        /// </summary>
        private void DisplayCalibrationGrid_Deleted(object sender, GridViewDeletedEventArgs e)
        {
            // The deleted items are copied to a list before any Remove call, so the removals do
            // not run while the event's collection is being enumerated.
            List<VT700Configuration.Calibration> list = e.Items.Cast<VT700Configuration.Calibration>().ToList();
            foreach (VT700Configuration.Calibration item in list)
            {
                item.Remove();
            }

            for (int i = 0; i < DisplayCalibrationGrid.Items.Count; i++)
            {
                VT700Configuration.Calibration cal = DisplayCalibrationGrid.Items[i] as VT700Configuration.Calibration;
                if (cal != null)
                {
                    cal.Index = i + 1;
                }
            }
        }

        /// <summary>
        /// Removes each deleted validation row from the configuration and renumbers the rows left
        /// 1..n in grid order, as for calibration.
        /// </summary>
        private void DisplayValidationGrid_Deleted(object sender, GridViewDeletedEventArgs e)
        {
            List<VT700Configuration.Validation> list = e.Items.Cast<VT700Configuration.Validation>().ToList();
            foreach (VT700Configuration.Validation item in list)
            {
                item.Remove();
            }

            for (int i = 0; i < DisplayValidationGrid.Items.Count; i++)
            {
                VT700Configuration.Validation val = DisplayValidationGrid.Items[i] as VT700Configuration.Validation;
                if (val != null)
                {
                    val.Index = i + 1;
                }
            }
        }

        /// <summary>
        /// Each item is cast directly, so every item in the sender grid must be a
        /// TemperatureCalibrationProcedure.
        /// </summary>
        private void TemperatureCalibrationGrid_Deleted(object sender, GridViewDeletedEventArgs e)
        {
            // Serves the Temperature and Dome Temperature grids: their rows are removed from the
            // configuration and the rows left are numbered 1..n again.
            foreach (VT700Configuration.TemperatureCalibrationProcedure item in e.Items.Cast<VT700Configuration.TemperatureCalibrationProcedure>().ToList())
            {
                item.Remove();
            }

            RadGridView grid = (RadGridView)sender;
            for (int i = 0; i < grid.Items.Count; i++)
            {
                ((VT700Configuration.TemperatureCalibrationProcedure)grid.Items[i]).Index = i + 1;
            }
        }

        /// <summary>
        /// Starts calibration for the row whose button was clicked. The return value of
        /// BeginCalibration becomes OperationInProgress. On success, every other row is disabled so
        /// that only this row's controls stay usable until Stop.
        /// </summary>
        private void StartCalButton_Click(object sender, RoutedEventArgs e)
        {
            RadButton button = sender as RadButton;
            if (button != null)
            {
                VT700Configuration.Calibration cal = button.DataContext as VT700Configuration.Calibration;
                if (cal != null)
                {
                    OperationInProgress = cal.BeginCalibration(this.Dispatcher);
                    if (OperationInProgress)
                    {
                        // Disable the other calibration buttons
                        foreach (VT700Configuration.Calibration calRec in DisplayCalibrationGrid.Items)
                        {
                            if (calRec != cal)
                            {
                                // GetRowForItem gives null for items that have no generated row,
                                // and those are skipped; only rows on screen are disabled.
                                GridViewRow gvRow = DisplayCalibrationGrid.GetRowForItem(calRec);
                                if (gvRow != null)
                                {
                                    gvRow.IsEnabled = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A false return leaves OperationInProgress false and no rows disabled.
                        MessageBox.Show("Internal error initiating calibration", "Error");
                    }
                }
            }
        }

        /// <summary>
        /// Ends the row's calibration, re-enables every other row that has a generated row, clears
        /// OperationInProgress and stamps today's date as the calibration date. The date is set on
        /// every Stop, whatever the outcome of the calibration.
        /// </summary>
        private void StopCalButton_Click(object sender, RoutedEventArgs e)
        {
            RadButton button = sender as RadButton;
            if (button != null)
            {
                VT700Configuration.Calibration cal = button.DataContext as VT700Configuration.Calibration;
                if (cal != null)
                {
                    cal.EndCalibration();

                    // Enable the calibration controls
                    foreach (VT700Configuration.Calibration calRec in DisplayCalibrationGrid.Items)
                    {
                        if (calRec != cal)
                        {
                            GridViewRow gvRow = DisplayCalibrationGrid.GetRowForItem(calRec);
                            if (gvRow != null)
                            {
                                gvRow.IsEnabled = true;
                            }
                        }
                    }

                    OperationInProgress = false;

                    VT700Configuration configData = this.DataContext as VT700Configuration;
                    if (configData != null)
                    {
                        configData.CalibrationDate = DateTime.Today;
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as StartCalButton_Click for validation rows, except that a false return from
        /// BeginValidation only leaves OperationInProgress false and shows no message.
        /// </summary>
        private void StartValButton_Click(object sender, RoutedEventArgs e)
        {
            RadButton button = sender as RadButton;
            if (button != null)
            {
                VT700Configuration.Validation val = button.DataContext as VT700Configuration.Validation;
                if (val != null)
                {
                    OperationInProgress = val.BeginValidation(this.Dispatcher);
                    if (OperationInProgress)
                    {
                        // Disable the other validation buttons
                        foreach (VT700Configuration.Validation valRec in DisplayValidationGrid.Items)
                        {
                            if (valRec != val)
                            {
                                GridViewRow gvRow = DisplayValidationGrid.GetRowForItem(valRec);
                                if (gvRow != null)
                                {
                                    gvRow.IsEnabled = false;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ends the validation, clears the running flag, re-enables the other rows and stamps
        /// today's date as the validation date.
        /// </summary>
        private void StopValButton_Click(object sender, RoutedEventArgs e)
        {
            RadButton button = sender as RadButton;
            if (button != null)
            {
                VT700Configuration.Validation val = button.DataContext as VT700Configuration.Validation;
                if (val != null)
                {
                    val.EndValidation();

                    OperationInProgress = false;

                    // Enable the validation controls
                    foreach (VT700Configuration.Validation valRec in DisplayValidationGrid.Items)
                    {
                        if (valRec != val)
                        {
                            GridViewRow gvRow = DisplayValidationGrid.GetRowForItem(valRec);
                            if (gvRow != null)
                            {
                                gvRow.IsEnabled = true;
                            }
                        }
                    }

                    VT700Configuration configData = this.DataContext as VT700Configuration;
                    if (configData != null)
                    {
                        configData.ValidationDate = DateTime.Today;
                    }
                }
            }
        }

        /// <summary>
        /// Loads the configuration saved for the bound serial number from the primary folder only.
        /// The file name is the serial number between a fixed prefix and "-Config.xml". After a
        /// load, the page's frequency and phase are refreshed, because the configuration's values
        /// have changed.
        /// </summary>
        private void ReadPCButton_Click(object sender, RoutedEventArgs e)
        {
            VT700Configuration configData = this.DataContext as VT700Configuration;
            if (configData != null)
            {
                string fileName = this.CalibrationFolder +
                                "\\VT700-" + configData.SerialNumber + "-Config.xml";

                if (File.Exists(fileName))
                {
                    try
                    {
                        configData.LoadFromFile(fileName);

                        ResonantFrequency = configData.ResonantFrequency;
                        ResonantPhase = configData.ResonantPhase;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Error loading file: " + ex.Message);
                    }
                }
                else
                {
                    MessageBox.Show("There is no saved configuration for Serial Number " +
                        configData.SerialNumber, "Error loading file");
                }
            }
            // Focus returns to the tab control whether or not anything was loaded.
            PageTab.Focus();
        }

        /// <summary>
        /// Saves the configuration and both grid exports to the primary folder, then to the
        /// alternate folder if one is stored. A wait cursor is shown during the save.
        /// </summary>
        private void SavePCButton_Click(object sender, RoutedEventArgs e)
        {
            VT700Configuration configData = this.DataContext as VT700Configuration;
            if (configData != null)
            {
                Mouse.OverrideCursor = Cursors.Wait;

                // Selects the other tab, forces a layout pass and then restores the original tab
                // before anything is written. With tab 0 selected the sequence is 0 to 1 to 0;
                // with any other tab it passes through 0.
                int sel = PageTab.SelectedIndex;
                PageTab.SelectedIndex = (sel == 0) ? 1 : 0;
                PageTab.UpdateLayout();
                PageTab.SelectedIndex = sel;

                // Reading the stored alternate folder may throw; as in SelectFolder_Click, a failure
                // counts as no alternate folder.
                string altFolder = null;
                try
                {
                    altFolder = AltFolderPath.StringValue;
                }
                catch (Exception)
                {
                    // ignore exception
                }

                // The && stops after a failed primary save, so the alternate folder is not
                // attempted. Success is reported only if both saves return true, and a null
                // altFolder counts as success.
                if (SaveDataset(configData, CalibrationFolder) && 
                    SaveDataset(configData, altFolder))
                {
                    MessageBox.Show("Successfully saved configuration", "Success");
                }

                // The cursor is restored on every path, since SaveDataset catches its own
                // exceptions.
                Mouse.OverrideCursor = null;
            }
            PageTab.Focus();
        }

        /// <summary>
        /// Writes three files named from the serial number into baseFolder: the configuration XML,
        /// and the calibration and validation grids exported as ExcelML. A null folder means there
        /// is nothing to do and counts as success. Any exception is shown to the user and gives
        /// false; files written before the failure are left in place.
        /// </summary>
        private bool SaveDataset(VT700Configuration config, string baseFolder)
        {
            // Alternate folder not set - do nothing
            if (baseFolder == null)
            {
                return true;
            }

            string fileName = baseFolder +
                            "\\VT700-" + config.SerialNumber + "-Config.xml";

            XDocument dataSet = config.Configuration;

            try
            {
                // Creates the folder and any missing parents; if the folder already exists,
                // nothing changes.
                Directory.CreateDirectory(baseFolder);

                // The configuration is written indented with CRLF line ends.
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    Indent = true,
                    NewLineChars = "\r\n"
                };

                using (XmlWriter w = XmlWriter.Create(fileName, settings))
                {
                    dataSet.WriteTo(w);
                }

                fileName = baseFolder +
                            "\\VT700-" + config.SerialNumber + "-Calibration.xml";

                // FileMode.Create truncates an existing export, so each save replaces the previous
                // files of the same name.
                using (FileStream fileStream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite))
                {
                    // The export raises ElementExporting, and CalibrationGrid_ElementExporting
                    // uses that event to drop the Action column.
                    DisplayCalibrationGrid.Export(fileStream,
                        new GridViewExportOptions()
                        {
                            Format = ExportFormat.ExcelML,
                            ShowColumnHeaders = true,
                            ShowColumnFooters = false,
                            ShowGroupFooters = false,
                        });
                }

                fileName = baseFolder +
                            "\\VT700-" + config.SerialNumber + "-Validation.xml";

                using (FileStream fileStream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite))
                {
                    DisplayValidationGrid.Export(fileStream,
                        new GridViewExportOptions()
                        {
                            Format = ExportFormat.ExcelML,
                            ShowColumnHeaders = true,
                            ShowColumnFooters = false,
                            ShowGroupFooters = false,
                        });
                }

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error Saving Configuration");
            }

            return false;
        }

        /// <summary>
        /// Cancels export of any element whose context is the column with UniqueName "Action",
        /// keeping that column out of the calibration export.
        /// </summary>
        private void CalibrationGrid_ElementExporting(object sender, GridViewElementExportingEventArgs e)
        {
            Telerik.Windows.Controls.GridViewColumn dataColumn = e.Context as Telerik.Windows.Controls.GridViewColumn;
            if ((dataColumn != null) && (dataColumn.UniqueName == "Action"))
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Same filter as CalibrationGrid_ElementExporting, applied to the validation export.
        /// </summary>
        private void ValidationGrid_ElementExporting(object sender, GridViewElementExportingEventArgs e)
        {
            Telerik.Windows.Controls.GridViewColumn dataColumn = e.Context as Telerik.Windows.Controls.GridViewColumn;
            if ((dataColumn != null) && (dataColumn.UniqueName == "Action"))
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Lets the user pick the alternate save folder. The dialog opens at the stored folder if
        /// that can be read. A new path is stored only on OK, so cancelling keeps the old value.
        /// </summary>
        private void SelectFolder_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();

            string initialDirectory = null;
            try
            {
                initialDirectory = AltFolderPath.StringValue;
            }
            catch (Exception)
            {
                // ignore exception
            }
            if (initialDirectory != null)
            {
                dlg.SelectedPath = initialDirectory;
            }

            System.Windows.Forms.DialogResult result = dlg.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                AltFolderPath.StringValue = dlg.SelectedPath;
            }
        }

        /// <summary>
        /// Runs the frequency sweep in a modal dialog owned by the main window. A nonzero
        /// ResonantFrequency shows that a sweep result already exists, so the user is asked before
        /// a rerun, and No leaves everything unchanged.
        /// </summary>
        private void SweepButton_Click(object sender, RoutedEventArgs e)
        {
            VT700Configuration configData = this.DataContext as VT700Configuration;

            if (configData != null)
            {
                if (ResonantFrequency != 0)
                {
                    MessageBoxResult scanQuestionResult = MessageBox.Show("Rerun Frequency Sweep?", "Warning:", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (scanQuestionResult == MessageBoxResult.No)
                    {
                        return;
                    }
                }

                FrequencySweepProgressDialog frequencySweepProgressDialog = new FrequencySweepProgressDialog(new VT700Configuration.FrequencySweep(configData));
                frequencySweepProgressDialog.Owner = Application.Current.MainWindow;
                bool? successFlag = frequencySweepProgressDialog.ShowDialog();

                // ShowDialog returns a nullable bool; only true copies the new frequency and
                // phase, while false or null keeps the old values on the page.
                if (successFlag.HasValue && successFlag.Value)
                {
                    ResonantFrequency = configData.ResonantFrequency;
                    ResonantPhase = configData.ResonantPhase;
                }
            }
        }

        /// <summary>
        /// Starts the temperature calibration for the clicked row and, if BeginCalibration returns
        /// true, disables the other rows of TemperatureCalibrationGrid. A false return shows no
        /// message.
        /// </summary>
        private void StartTempCalButton_Click(object sender, RoutedEventArgs e)
        {
            RadButton button = sender as RadButton;
            if (button != null)
            {
                VT700Configuration.TemperatureCalibrationProcedure temperatureCalibration = button.DataContext as VT700Configuration.TemperatureCalibrationProcedure;
                if (temperatureCalibration != null)
                {
                    OperationInProgress = temperatureCalibration.BeginCalibration(this.Dispatcher);
                    if (OperationInProgress)
                    {
                        // Disable the other calibration buttons
                        foreach (VT700Configuration.TemperatureCalibrationProcedure calRec in TemperatureCalibrationGrid.Items)
                        {
                            if (calRec != temperatureCalibration)
                            {
                                GridViewRow gvRow = TemperatureCalibrationGrid.GetRowForItem(calRec);
                                if (gvRow != null)
                                {
                                    gvRow.IsEnabled = false;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ends the temperature calibration, clears the running flag and re-enables the other rows.
        /// Like the viscosity Stop handler, it stamps today's date into CalibrationDate, so both
        /// kinds of calibration share that one date.
        /// </summary>
        private void StopTempCalButton_Click(object sender, RoutedEventArgs e)
        {
            RadButton button = sender as RadButton;
            if (button != null)
            {
                VT700Configuration.TemperatureCalibrationProcedure temperatureCalibration = button.DataContext as VT700Configuration.TemperatureCalibrationProcedure;
                if (temperatureCalibration != null)
                {
                    temperatureCalibration.EndCalibration();

                    OperationInProgress = false;

                    // Enable the calibration controls
                    foreach (VT700Configuration.TemperatureCalibrationProcedure calRec in TemperatureCalibrationGrid.Items)
                    {
                        if (calRec != temperatureCalibration)
                        {
                            GridViewRow gvRow = TemperatureCalibrationGrid.GetRowForItem(calRec);
                            if (gvRow != null)
                            {
                                gvRow.IsEnabled = true;
                            }
                        }
                    }

                    VT700Configuration configData = DataContext as VT700Configuration;
                    if (configData != null)
                    {
                        configData.CalibrationDate = DateTime.Today;
                    }
                }
            }
        }
    }
}
