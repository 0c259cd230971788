/*
 * A desktop window that copies files from an origin folder to a destination folder and remembers
 * its three chosen paths in an XML settings file under the user's roaming AppData. The constructor
 * restores those paths and clears any that no longer exist on disk. The three selection handlers
 * switch each field between a "Seleziona" and a "Rimuovi" state and write the change back to the
 * XML. The transfer handler treats a field as set when its textbox foreground opacity is exactly
 * 1. It filters origin files by a trailing 10-character code, optionally limited to codes listed
 * in column A of the Excel sheet, and keeps the newest file per code. It then copies into the
 * destination, replacing older files with the same code, and writes an Excel log there when a
 * control file was given.
 */
namespace FileManager
{
    using Microsoft.Win32;
    using OfficeOpenXml;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Xml.Linq;

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Settings file shared by the constructor and all three selection handlers; its root holds
        /// OriginFolderPath, DestinationFolderPath and ExcelFilePath elements.
        /// </summary>
        private readonly string xmlAppdataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanbevex_FileManagerDatas.xml");

        public MainWindow()
        {
            this.InitializeComponent();
            // EPPlus requires a license context before any ExcelPackage is opened, and the
            // transfer handler opens packages later.
            ExcelPackage.LicenseContext = LicenseContext.Commercial;
            LinearGradientBrush gradientMainBrush = new LinearGradientBrush();
            gradientMainBrush.StartPoint = new Point(0.5, 0);
            gradientMainBrush.EndPoint = new Point(0.5, 1);
            gradientMainBrush.GradientStops.Add(new GradientStop(Color.FromRgb(109, 227, 250), 0.0));
            gradientMainBrush.GradientStops.Add(new GradientStop(Color.FromRgb(170, 199, 238), 1.0));
            Root.Background = gradientMainBrush;

            // On first run the file is created with empty elements and the constructor returns
            // early, so the UI keeps its initial unselected state.
            if (!File.Exists(this.xmlAppdataPath))
            {
                var newXml = new XDocument(
                    new XElement("Lanbevex_FileManagerDatas",
                        new XElement("OriginFolderPath", string.Empty),
                        new XElement("DestinationFolderPath", string.Empty),
                        new XElement("ExcelFilePath", string.Empty)));
                newXml.Save(this.xmlAppdataPath);
                return;
            }

            // Each element is read separately so a settings file missing an element still loads,
            // leaving that path empty.
            XDocument xDocument = XDocument.Load(this.xmlAppdataPath);
            string originFolderPath = string.Empty;
            string destinationFolderPath = string.Empty;
            string excelFilePath = string.Empty;
            bool updateXml = false;

            if (xDocument.Root != null)
            {
                if (xDocument.Root.Element("OriginFolderPath") != null)
                {
                    originFolderPath = xDocument.Root.Element("OriginFolderPath").Value;
                }

                if (xDocument.Root.Element("DestinationFolderPath") != null)
                {
                    destinationFolderPath = xDocument.Root.Element("DestinationFolderPath").Value;
                }

                if (xDocument.Root.Element("ExcelFilePath") != null)
                {
                    excelFilePath = xDocument.Root.Element("ExcelFilePath").Value;
                }
            }

            // A saved path is restored only if it still exists; otherwise its element is blanked
            // and a single save happens at the end, so stale paths are not offered on the next
            // start.
            if (!string.IsNullOrEmpty(originFolderPath))
            {
                if (Directory.Exists(originFolderPath))
                {
                    // Flips the button to its "Rimuovi" state and sets opacity 1, which is the
                    // marker TransferFiles_Click uses to treat this field as filled.
                    this.ToggleButton(this.OriginFolderButton);
                    this.OriginFolderTextbox.Text = originFolderPath;
                    this.OriginFolderTextbox.IsEnabled = true;
                    this.OriginFolderTextbox.Foreground.Opacity = 1;
                    // Hidden files are excluded from the count, matching the filter used when
                    // transferring.
                    int count = new DirectoryInfo(originFolderPath).GetFiles().Where(x => !x.Attributes.HasFlag(FileAttributes.Hidden)).Count();
                    this.OriginFolderLabel.Content = "Cartella di origine (" + count + " file):";
                }
                else
                {
                    if (xDocument.Root != null && xDocument.Root.Element("OriginFolderPath") != null)
                    {
                        xDocument.Root.Element("OriginFolderPath").Value = string.Empty;
                        updateXml = true;
                    }
                }
            }

            if (!string.IsNullOrEmpty(destinationFolderPath))
            {
                if (Directory.Exists(destinationFolderPath))
                {
                    this.ToggleButton(this.DestinationFolderButton);
                    this.DestinationFolderTextbox.Text = destinationFolderPath;
                    this.DestinationFolderTextbox.IsEnabled = true;
                    this.DestinationFolderTextbox.Foreground.Opacity = 1;
                    int count = new DirectoryInfo(destinationFolderPath).GetFiles().Where(x => !x.Attributes.HasFlag(FileAttributes.Hidden)).Count();
                    this.DestinationFolderLabel.Content = "Cartella di destinazione (" + count + " file):";
                }
                else
                {
                    if (xDocument.Root != null && xDocument.Root.Element("DestinationFolderPath") != null)
                    {
                        xDocument.Root.Element("DestinationFolderPath").Value = string.Empty;
                        updateXml = true;
                    }
                }
            }

            if (!string.IsNullOrEmpty(excelFilePath))
            {
                if (File.Exists(excelFilePath))
                {
                    this.ToggleButton(this.ExcelFileButton);
                    this.ExcelFileTextbox.Text = excelFilePath;
                    this.ExcelFileTextbox.IsEnabled = true;
                    this.ExcelFileTextbox.Foreground.Opacity = 1;
                }
                else
                {
                    if (xDocument.Root != null && xDocument.Root.Element("ExcelFilePath") != null)
                    {
                        xDocument.Root.Element("ExcelFilePath").Value = string.Empty;
                        updateXml = true;
                    }
                }
            }

            // Saving only when something was blanked avoids rewriting the settings file on every
            // start.
            if (updateXml)
            {
                xDocument.Save(this.xmlAppdataPath);
            }
        }

        /// <summary>
        /// The button's text is its state: "Rimuovi" switches it back to "Seleziona" with the blue
        /// colours, and any other content switches it to "Rimuovi" with the red colours. Every
        /// handler relies on this text to decide between selecting and clearing.
        /// </summary>
        private void ToggleButton(Button sender)
        {
            BrushConverter converter = new BrushConverter();
            if ((string)sender.Content == "Rimuovi")
            {
                sender.Content = "Seleziona";
                sender.Background = (Brush?)converter.ConvertFrom("#7AB5FF");
                sender.Foreground = (Brush?)converter.ConvertFrom("#003366");
                sender.BorderBrush = (Brush?)converter.ConvertFrom("#3269D6");
            }
            else
            {
                sender.Content = "Rimuovi";
                sender.Background = (Brush?)converter.ConvertFrom("#FA464F");
                sender.Foreground = (Brush?)converter.ConvertFrom("#590E14");
                sender.BorderBrush = (Brush?)converter.ConvertFrom("#B31E26");
            }
        }

        /// <summary>
        /// Selecting shows a folder dialog and, on confirmation, fills the textbox, sets opacity 1
        /// and persists the folder. Clearing restores the placeholder text, dims it to 0.4 and
        /// blanks the saved path.
        /// </summary>
        private void OriginFolderButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            if ((string)button.Content == "Seleziona")
            {
                OpenFolderDialog openFolderDialog = new OpenFolderDialog
                {
                    Title = "Seleziona cartella di origine"
                };
                // ShowDialog returns false or null on cancel, in which case nothing changes and
                // the button stays "Seleziona".
                if (openFolderDialog.ShowDialog() == true)
                {
                    this.ToggleButton(button);
                    this.OriginFolderTextbox.Text = openFolderDialog.FolderName;
                    this.OriginFolderTextbox.IsEnabled = true;
                    this.OriginFolderTextbox.Foreground.Opacity = 1;
                    int count = new DirectoryInfo(openFolderDialog.FolderName).GetFiles().Where(x => !x.Attributes.HasFlag(FileAttributes.Hidden)).Count();
                    this.OriginFolderLabel.Content = "Cartella di origine (" + count + " file):";

                    // The path is persisted only when both the settings file and its element
                    // exist; otherwise the selection lasts only for this session.
                    if (File.Exists(this.xmlAppdataPath))
                    {
                        XDocument xDocument = XDocument.Load(this.xmlAppdataPath);
                        if (xDocument.Root != null && xDocument.Root.Element("OriginFolderPath") != null)
                        {
                            xDocument.Root.Element("OriginFolderPath").Value = openFolderDialog.FolderName;
                            xDocument.Save(this.xmlAppdataPath);
                        }
                    }
                }
            }
            else
            {
                this.ToggleButton(button);
                this.OriginFolderLabel.Content = "Cartella di origine:";
                this.OriginFolderTextbox.Text = "Inserire cartella di origine";
                this.OriginFolderTextbox.IsEnabled = false;
                // Opacity 0.4 is what makes TransferFiles_Click report this folder as missing.
                this.OriginFolderTextbox.Foreground.Opacity = 0.4;
                if (File.Exists(this.xmlAppdataPath))
                {
                    XDocument xDocument = XDocument.Load(this.xmlAppdataPath);
                    if (xDocument.Root != null && xDocument.Root.Element("OriginFolderPath") != null)
                    {
                        xDocument.Root.Element("OriginFolderPath").Value = string.Empty;
                        xDocument.Save(this.xmlAppdataPath);
                    }
                }
            }
        }

        /// <summary>
        /// Same select/clear flow as the origin handler, applied to the destination folder, its
        /// label and the DestinationFolderPath element.
        /// </summary>
        private void DestinationFolderButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            if ((string)button.Content == "Seleziona")
            {
                OpenFolderDialog openFolderDialog = new OpenFolderDialog
                {
                    Title = "Seleziona cartella di destinazione"
                };
                if (openFolderDialog.ShowDialog() == true)
                {
                    this.ToggleButton(button);
                    this.DestinationFolderTextbox.Text = openFolderDialog.FolderName;
                    this.DestinationFolderTextbox.IsEnabled = true;
                    this.DestinationFolderTextbox.Foreground.Opacity = 1;
                    int count = new DirectoryInfo(openFolderDialog.FolderName).GetFiles().Where(x => !x.Attributes.HasFlag(FileAttributes.Hidden)).Count();
                    this.DestinationFolderLabel.Content = "Cartella di destinazione (" + count + " file):";

                    if (File.Exists(this.xmlAppdataPath))
                    {
                        XDocument xDocument = XDocument.Load(this.xmlAppdataPath);
                        if (xDocument.Root != null && xDocument.Root.Element("DestinationFolderPath") != null)
                        {
                            xDocument.Root.Element("DestinationFolderPath").Value = openFolderDialog.FolderName;
                            xDocument.Save(this.xmlAppdataPath);
                        }
                    }
                }
            }
            else
            {
                this.ToggleButton(button);
                this.DestinationFolderLabel.Content = "Cartella di destinazione:";
                this.DestinationFolderTextbox.Text = "Inserire cartella di destinazione";
                this.DestinationFolderTextbox.IsEnabled = false;
                this.DestinationFolderTextbox.Foreground.Opacity = 0.4;
                if (File.Exists(this.xmlAppdataPath))
                {
                    XDocument xDocument = XDocument.Load(this.xmlAppdataPath);
                    if (xDocument.Root != null && xDocument.Root.Element("DestinationFolderPath") != null)
                    {
                        xDocument.Root.Element("DestinationFolderPath").Value = string.Empty;
                        xDocument.Save(this.xmlAppdataPath);
                    }
                }
            }
        }

        /// <summary>
        /// Same select/clear flow for the Excel control file, except that no file count is shown
        /// and the label is left unchanged.
        /// </summary>
        private void ExcelFileButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            if ((string)button.Content == "Seleziona")
            {
                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    Title = "Seleziona file excel di controllo",
                    Filter = "Excel files(*.xls;*.xlsx)|*.xls;*.xlsx"
                };
                if (openFileDialog.ShowDialog() == true)
                {
                    this.ToggleButton(button);
                    this.ExcelFileTextbox.Text = openFileDialog.FileName;
                    this.ExcelFileTextbox.IsEnabled = true;
                    this.ExcelFileTextbox.Foreground.Opacity = 1;

                    if (File.Exists(this.xmlAppdataPath))
                    {
                        XDocument xDocument = XDocument.Load(this.xmlAppdataPath);
                        if (xDocument.Root != null && xDocument.Root.Element("ExcelFilePath") != null)
                        {
                            xDocument.Root.Element("ExcelFilePath").Value = openFileDialog.FileName;
                            xDocument.Save(this.xmlAppdataPath);
                        }
                    }
                }
            }
            else
            {
                // Dimming the textbox makes the transfer run without Excel filtering and without
                // writing a log.
                this.ToggleButton(button);
                this.ExcelFileTextbox.Text = "Inserire file excel di controllo";
                this.ExcelFileTextbox.IsEnabled = false;
                this.ExcelFileTextbox.Foreground.Opacity = 0.4;
                if (File.Exists(this.xmlAppdataPath))
                {
                    XDocument xDocument = XDocument.Load(this.xmlAppdataPath);
                    if (xDocument.Root != null && xDocument.Root.Element("ExcelFilePath") != null)
                    {
                        xDocument.Root.Element("ExcelFilePath").Value = string.Empty;
                        xDocument.Save(this.xmlAppdataPath);
                    }
                }
            }
        }

        /// <summary>
        /// Requires origin and destination to be set (opacity 1), while the Excel file is optional.
        /// If any Excel read fails, nothing is copied and a warning is shown. Otherwise the method
        /// picks one file per code, copies it where the destination lacks a newer one, reports the
        /// copy count and may write a log workbook.
        /// </summary>
        private void TransferFiles_Click(object sender, RoutedEventArgs e)
        {
            int copies = 0;
            double originOpacity = this.OriginFolderTextbox.Foreground.Opacity;
            double destinationOpacity = this.DestinationFolderTextbox.Foreground.Opacity;
            double excelOpacity = this.ExcelFileTextbox.Foreground.Opacity;
            if (originOpacity == 1 && destinationOpacity == 1)
            {
                List<FileInfo> fileList = new List<FileInfo>();
                List<string> pickedFilesNames = new List<string>();
                List<string> filterCodes = new List<string>();
                DirectoryInfo originDirectory = new DirectoryInfo(this.OriginFolderTextbox.Text);
                bool excelError = false;
                // With an Excel file, only origin files whose name contains one of its column-A
                // codes are eligible.
                if (excelOpacity == 1)
                {
                    try
                    {
                        // Reads the first worksheet. If there is none, sheet is null and the first
                        // Cells access throws inside the inner try, which sets excelError.
                        var sheet = new ExcelPackage(new FileInfo(this.ExcelFileTextbox.Text)).Workbook.Worksheets.FirstOrDefault();
                        bool last = false;
                        // Row 1 is treated as a header; codes are read from A2 downward until the
                        // first empty cell.
                        int n = 2;
                        do
                        {
                            try
                            {
                                object excelIndex = sheet.Cells[$"A{n}:A{n}"].Value;
                                if (excelIndex != null)
                                {
                                    // The cast requires a numeric cell, so a text cell throws and
                                    // marks the Excel file as faulty. A numeric cell holding 12345
                                    // becomes the code "12345".
                                    filterCodes.Add(((double)excelIndex).ToString());
                                }
                                else
                                {
                                    last = true;
                                }
                            }
                            catch (Exception)
                            {
                                last = true;
                                excelError = true;
                                break; // Esci dal ciclo do-while in caso di eccezione
                            }

                            n++;
                        }
                        while (!last);
                    }
                    catch (Exception)
                    {
                        excelError = true;
                    }

                    // A name qualifies when its part before the extension is at least 30
                    // characters long and has a space 11 characters before the extension. For
                    // "….pdf" of total length 40, the extension length is 4 and index 40-4-11=25
                    // must be a space, so the 10 characters just before the extension are the
                    // code. The && order keeps Substring from getting a negative index on short
                    // names.
                    fileList = originDirectory.GetFiles().
                        Where(x => !x.Attributes.HasFlag(FileAttributes.Hidden)).
                        Where(x =>
                                filterCodes.Any(y => x.Name.Contains(y)) &&
                                x.Name.Length - x.Extension.Length >= 30 &&
                                x.Name.Substring(x.Name.Length - x.Extension.Length - 11, 1) == " "
                        ).
                        ToList();
                }
                else
                {
                    // Without an Excel file, every visible origin file with that name shape is
                    // eligible, regardless of code.
                    fileList = originDirectory.GetFiles().
                        Where(x => !x.Attributes.HasFlag(FileAttributes.Hidden)).
                        Where(x => x.Name.Length - x.Extension.Length >= 30 && x.Name.Substring(x.Name.Length - x.Extension.Length - 11, 1) == " ").
                        ToList();
                }

                // Any Excel error skips copying entirely, even when some codes were read.
                if (fileList.Any() && !excelError)
                {
                    Dictionary<string, string> originFileList = new Dictionary<string, string>();
                    foreach (FileInfo file in fileList)
                    {
                        // Maps each eligible name to its extension so the code can later be cut
                        // from the end of a picked name.
                        originFileList.Add(file.Name, file.Extension);
                    }

                    string isoDateFormat = "yyyy-MM-ddTHH:mm:ss.fffffff";
                    string compactDateFormat = "ddMMyyyy_HHmmss";
                    // Only names containing "OdA" whose 10-character code parses as a number are
                    // grouped; other eligible files are never picked. The grouping key is the
                    // trimmed code.
                    var unpickedFiles = fileList.
                        Where(x => x.Name.Contains("OdA")).
                        Where(x => x.Name.Substring(x.Name.Length - x.Extension.Length - 11, 1) == " ").
                        Where(x => double.TryParse(x.Name.Substring(x.Name.Length - x.Extension.Length - 10, 10).Trim(), out _)).
                        GroupBy(x => x.Name.Substring(x.Name.Length - x.Extension.Length - 10, 10).Trim());
                    // A code with a single file is picked directly.
                    if (unpickedFiles.Any(x => x.Count() == 1))
                    {
                        pickedFilesNames.AddRange(unpickedFiles.Where(x => x.Count() == 1).Select(x => x.FirstOrDefault()?.Name ?? string.Empty));
                    }

                    if (unpickedFiles.Any(x => x.Count() > 1))
                    {
                        // For codes with several files, each name's leading timestamp is parsed
                        // and the file with the latest date is picked.
                        foreach (var fileDuplicated in unpickedFiles.Where(x => x.Count() > 1))
                        {
                            Dictionary<string, DateTime> nameKeyDict = new Dictionary<string, DateTime>();
                            foreach (FileInfo unpickedFile in fileDuplicated)
                            {
                                // Names containing "Z_OdA" start with a timestamp where
                                // underscores replace colons: the first 19 characters become the
                                // date and time, and characters 20 to 26 become the 7-digit
                                // fraction. Other names must start with a 15-character
                                // ddMMyyyy_HHmmss stamp. ParseExact throws if the prefix does not
                                // match its format.
                                DateTime unpickedFileDate = unpickedFile.Name.Contains("Z_OdA") ?
                                DateTime.ParseExact(unpickedFile.Name.Substring(0, 19).Replace('_', ':') + "." + unpickedFile.Name.Substring(20, 7), isoDateFormat, System.Globalization.CultureInfo.InvariantCulture) :
                                DateTime.ParseExact(unpickedFile.Name.Substring(0, 15), compactDateFormat, System.Globalization.CultureInfo.InvariantCulture);
                                nameKeyDict.Add(unpickedFile.Name, unpickedFileDate);
                            }
                            if (nameKeyDict.Any())
                            {
                                pickedFilesNames.Add(nameKeyDict.OrderByDescending(x => x.Value).Select(x => x.Key).FirstOrDefault() ?? string.Empty);
                            }
                        }
                    }

                    // destinationFileList is filtered once from a single GetFiles snapshot, so
                    // files copied during this loop are not seen by later lookups.
                    if (pickedFilesNames.Any())
                    {
                        DirectoryInfo destinationDirectory = new DirectoryInfo(this.DestinationFolderTextbox.Text);
                        IEnumerable<FileInfo> destinationFileList = destinationDirectory.GetFiles().
                            Where(x => !x.Attributes.HasFlag(FileAttributes.Hidden) && x.Name.Length - x.Extension.Length >= 30);
                        foreach (string name in pickedFilesNames)
                        {
                            string originFilePath = Path.Combine(this.OriginFolderTextbox.Text, name);
                            string destinationFilePath = Path.Combine(this.DestinationFolderTextbox.Text, name);
                            string rdcCode = string.Empty;
                            if (originFileList.ContainsKey(name))
                            {
                                // Cuts the untrimmed 10-character code just before the extension,
                                // the same position the name filter checked.
                                rdcCode = name.Substring(name.Length - originFileList[name].Length - 10, 10);
                            }

                            // Any destination file whose name contains this code counts as a
                            // match, and only the first one is compared.
                            if (!string.IsNullOrEmpty(rdcCode) && destinationFileList.Where(x => x.Name.Contains(rdcCode)).Any())
                            {
                                string destinationFilename = destinationFileList.Where(x => x.Name.Contains(rdcCode)).Select(x => x.Name).FirstOrDefault() ?? string.Empty;
                                // If the destination already holds the exact same name, nothing is
                                // copied.
                                if (destinationFilename != name)
                                {
                                    Dictionary<string, DateTime> datesDictionary = new Dictionary<string, DateTime>();
                                    DateTime originFileDate = name.Contains("Z_OdA") ?
                                        DateTime.ParseExact(name.Substring(0, 19).Replace('_', ':') + "." + name.Substring(20, 7), isoDateFormat, System.Globalization.CultureInfo.InvariantCulture) :
                                        DateTime.ParseExact(name.Substring(0, 15), compactDateFormat, System.Globalization.CultureInfo.InvariantCulture);
                                    DateTime destinationFileDate = destinationFilename.Contains("Z_OdA") ?
                                        DateTime.ParseExact(destinationFilename.Substring(0, 19).Replace('_', ':') + "." + destinationFilename.Substring(20, 7), isoDateFormat, System.Globalization.CultureInfo.InvariantCulture) :
                                        DateTime.ParseExact(destinationFilename.Substring(0, 15), compactDateFormat, System.Globalization.CultureInfo.InvariantCulture);
                                    datesDictionary.Add(name, originFileDate);
                                    datesDictionary.Add(destinationFilename, destinationFileDate);
                                    // OrderByDescending is stable, so when both dates are equal
                                    // the origin name, added first, wins and replaces the
                                    // destination file.
                                    string newestFileName = datesDictionary.OrderByDescending(x => x.Value).Select(x => x.Key).FirstOrDefault() ?? string.Empty;
                                    if (newestFileName == name)
                                    {
                                        // The older matching destination file is deleted, and any
                                        // file already at the target name is removed too, because
                                        // File.Copy without overwrite would throw.
                                        File.Delete(Path.Combine(this.DestinationFolderTextbox.Text, destinationFilename));
                                        if (File.Exists(destinationFilePath))
                                        {
                                            File.Delete(destinationFilePath);
                                        }

                                        File.Copy(originFilePath, destinationFilePath);
                                        copies++;
                                    }
                                }
                            }
                            else
                            {
                                // No destination file has this code, so the picked file is copied,
                                // replacing any same-named file.
                                if (File.Exists(destinationFilePath))
                                {
                                    File.Delete(destinationFilePath);
                                }

                                File.Copy(originFilePath, destinationFilePath);
                                copies++;
                            }
                        }
                    }
                }

                // Only the Excel read failure above reaches this branch, since a later log failure
                // happens inside the else branch.
                if (excelError)
                {
                    MessageBox.Show("Si è verificato un problema durante il caricamento del file excel. \nAccertarsi che il formato sia corretto e riprovare.", "Errore", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    // Counts only files actually copied; picked files skipped because the
                    // destination was newer or identical are not counted.
                    string message = "Operazione eseguita con successo! \n" + (copies == 1 ? "È stato salvato " + copies + " file" : "Sono stati salvati " + copies + " file.");

                    // The log is written only when an Excel file was used and both it and the
                    // destination still exist.
                    if (excelOpacity == 1 && File.Exists(this.ExcelFileTextbox.Text) && Directory.Exists(this.DestinationFolderTextbox.Text))
                    {
                        // Slashes and colons are replaced so the date and time can form part of a
                        // file name.
                        string logFileName = DateTime.Now.ToShortDateString().Replace("/", "-") + "T" + DateTime.Now.TimeOfDay.ToString().Replace(":", "_");
                        string newLogfilepath = Path.Combine(this.DestinationFolderTextbox.Text, "QuarilorStatusLog_" + logFileName + ".xlsx");
                        // The log starts as a copy of the control workbook, so its column-A codes
                        // line up row by row with the results written into column B.
                        File.Copy(this.ExcelFileTextbox.Text, newLogfilepath);

                        try
                        {
                            ExcelPackage excelPackage = new ExcelPackage(new FileInfo(newLogfilepath));
                            var newSheet = excelPackage.Workbook.Worksheets.FirstOrDefault();
                            bool last = false;
                            int n = 2;
                            if (newSheet != null)
                            {
                                // Column B gets the header "NOME FILE"; each code row then
                                // receives the first picked name containing the code, or "Non
                                // rilevato" if none does. Picked names include files that were not
                                // copied because the destination was already newer.
                                newSheet.Cells["B1:B1"].RichText.Add("NOME FILE").Bold = true;
                            }

                            do
                            {
                                try
                                {
                                    object excelIndex = newSheet.Cells[$"A{n}:A{n}"].Value;
                                    if (excelIndex != null)
                                    {
                                        string code = ((double)excelIndex).ToString();
                                        if (pickedFilesNames.Any(x => x.Contains(code)))
                                        {
                                            string filenamePicked = pickedFilesNames.Where(x => x.Contains(code)).FirstOrDefault() ?? string.Empty;
                                            if (filenamePicked != null)
                                            {
                                                newSheet.Cells[$"B{n}:B{n}"].Value = filenamePicked;
                                            }
                                        }
                                        else
                                        {
                                            newSheet.Cells[$"B{n}:B{n}"].Value = "Non rilevato";
                                        }
                                    }
                                    else
                                    {
                                        // When the loop ends on an empty cell, n is still
                                        // incremented, so the formatting ranges below extend one
                                        // row past that empty row.
                                        last = true;
                                    }
                                }
                                catch (Exception)
                                {
                                    last = true;
                                    excelError = true;
                                    break; // Esci dal ciclo do-while in caso di eccezione
                                }

                                n++;
                            }
                            while (!last);

                            // Alignment, auto-filter and column fitting are skipped if a row
                            // failed to read, but the workbook is still saved and reported.
                            if (!excelError)
                            {
                                if (newSheet != null)
                                {
                                    newSheet.Cells[$"B2:B{n}"].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Left;
                                    newSheet.Cells["B1:B1"].AutoFilter = true;
                                    newSheet.Cells[$"B1:B{n}"].AutoFitColumns();
                                }
                            }

                            excelPackage.Save();
                            message += "\n\nGenerato log nella cartella di destinazione: " + newLogfilepath;
                        }
                        catch (Exception)
                        {
                            // If the log cannot be opened or saved, the success message is still
                            // shown, just without the log path.
                            excelError = true;
                        }
                    }

                    MessageBox.Show(message, "Successo", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                
                // Refreshes the destination file count after the copies, counting visible files
                // only as the other labels do.
                int destinationCount = new DirectoryInfo(this.DestinationFolderTextbox.Text).GetFiles().Where(x => !x.Attributes.HasFlag(FileAttributes.Hidden)).Count();
                this.DestinationFolderLabel.Content = "Cartella di destinazione (" + destinationCount + " file):";
            }
            else
            {
                // Only the two folders are listed as missing, because the Excel file is optional.
                string message = "Non sono stati inseriti tutti i campi: \n";
                if (originOpacity != 1)
                {
                    message += "- Cartella di origine \n";
                }

                if (destinationOpacity != 1)
                {
                    message += "- Cartella di destinazione \n";
                }

                MessageBox.Show(message, "Attenzione", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
