/*
 * Exports the configured database to a timestamped .sql file on the desktop, or runs a chosen .sql
 * script through GlobalConfig, and reports progress in the UserDialog text box. The constructor
 * exits the process early if a RENDANOR.LTT.GUI process is running or GlobalConfig.ConfigPath is
 * missing, and otherwise wires the buttons to local functions. Each long operation runs on a pool
 * thread, and its result is written back on the UI thread, where a non-empty returned string
 * counts as an error.
 */
using System;
using System.IO;
using System.Windows;
using System.Linq;
using RENDANOR.LTT.Config;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Diagnostics;

namespace RENDANOR.LTT.DB.Tool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            // check if GUI is open
            CheckIfGuiOpen();

            // check the current directory
            if (!Directory.Exists(GlobalConfig.ConfigPath))
            {
                System.Windows.MessageBox.Show("This tool must be placed in the same folder as RENDANOR.LTT.GUI.exe in order to work.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Exiting here happens before any button handler is attached, so nothing else in
                // the window runs.
                Environment.Exit(0);
            }

            ExportButton.Click += ExportButton_Click;
            LoadButton.Click += LoadButton_Click;
            CancelButton.Click += CancelButton_Click;

            this.Closing += new CancelEventHandler(Window_Closing);

            #region functions

            // Runs before the window is shown, so it exits the tool rather than closing the window.
            void CheckIfGuiOpen()
            {
                // Any running process with that name blocks the tool, whatever its window state.
                if (Process.GetProcessesByName("RENDANOR.LTT.GUI").Count() > 0)
                {
                    System.Windows.MessageBox.Show("RENDANOR.LTT.GUI is running, please close the GUI and try again!", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Environment.Exit(0);
                }
            }

            void ExportButton_Click(object sender, EventArgs e)
            {
                // Reloads the main configuration on each click, before GlobalConfig.DbName is read
                // for the file name.
                GlobalConfig.LoadMainConfig(false);

                // ExportConfiguration's return value overwrites this, so the single space survives
                // only when the call throws, and the error text then starts with a space before
                // the exception messages.
                string statusMessage = " ";
                // The name is DbName, an underscore, then local time as yyMMdd_HHmmss, so a
                // database "ltt" gives ltt_ plus six date digits, an underscore, six time digits
                // and .sql. Two exports in the same second get the same path.
                string file = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\"
                + GlobalConfig.DbName + "_" + DateTime.Now.ToString("yyMMdd_HHmmss") + ".sql";

                UserDialog.Text = "";
                UserDialog.Text += "Exporting database '" + GlobalConfig.DbName + "' ...\n";

                // The scheduler is captured here on the UI thread, which lets the continuation
                // update UserDialog. Without it, the text would be changed from a pool thread.
                Task.Factory.StartNew(() => statusMessage = GlobalConfig.ExportConfiguration(file))
                    .ContinueWith((tsk) =>
                    {
                        if (tsk.Exception != null)
                        {
                            // Returning true marks every flattened inner exception as handled, and
                            // their messages are appended in order.
                            tsk.Exception.Flatten().Handle(ex =>
                            {
                                statusMessage += ex.Message;
                                return true;
                            });
                            UserDialog.Text += "Error: " + statusMessage + "\n";
                        }
                        else if (!String.IsNullOrEmpty(statusMessage))
                        {
                            UserDialog.Text += "Error: " + statusMessage + "\n";
                        }
                        else
                        {
                            // A null or empty return means success.
                            UserDialog.Text += "... done\n\n";
                            UserDialog.Text += "You find the database export here:\n";
                            UserDialog.Text += "\t" + Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\n";
                            UserDialog.Text += "\t" + Path.GetFileName(file) + "\n\n";
                            UserDialog.Text += "Please send the export to RENDANOR\n";
                        }
                    }, TaskScheduler.FromCurrentSynchronizationContext());
            }

            void LoadButton_Click(object sender, EventArgs e)
            {
                GlobalConfig.LoadMainConfig(false);

                OpenFileDialog ofd = new OpenFileDialog();
                string statusMessage = " ";

                ofd.Filter = "Text files (*.sql)|*.sql";
                // ShowDialog returns a nullable bool, so both Cancel and closing the dialog count
                // as not true and leave the text box unchanged.
                if (ofd.ShowDialog() != true)
                {
                    return;
                }
                string sqlFile = ofd.FileName;

                UserDialog.Text = "";
                UserDialog.Text += "Executing SQL script\n";
                UserDialog.Text += "\t" + "'" + sqlFile + "' ...\n";

                Task.Factory.StartNew(() => statusMessage = GlobalConfig.ExecuteSqlScript(sqlFile))
                    .ContinueWith((tsk) =>
                    {
                        if (tsk.Exception != null)
                        {
                            tsk.Exception.Flatten().Handle(ex =>
                            {
                                statusMessage += ex.Message;
                                return true;
                            });
                            UserDialog.Text += "Error: " + statusMessage + "\n";
                        }
                        else if (!String.IsNullOrEmpty(statusMessage))
                        {
                            UserDialog.Text += "Error: " + statusMessage + "\n";
                        }
                        else
                        {
                            UserDialog.Text += "... done\n";
                            UserDialog.Text += "You can start LTT GUI again.\n";
                        }
                    }, TaskScheduler.FromCurrentSynchronizationContext());
            }

            void CancelButton_Click(object sender, EventArgs e)
            {
                // Close raises Closing, which runs Window_Closing below.
                this.Close();
            }
            void Window_Closing(object sender, CancelEventArgs e)
            {
                // Removal matches the handlers added in the constructor because delegates compare
                // equal by method and target.
                ExportButton.Click -= ExportButton_Click;
                LoadButton.Click -= LoadButton_Click;
                CancelButton.Click -= CancelButton_Click;
                this.Closing -= new CancelEventHandler(Window_Closing);
            }
            #endregion
        }
    }
}
