using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using ExcelHost;
using Microsoft.Office.Interop.Excel;
using Tortador.Toolbox.Logic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tortador.Toolbox.Tests
{
    // Each test: the server stand-in on a port of its own, the example host's workbook pointed at
    // it, the add-in started by the host; every dialog is answered Yes and recorded as "caption|text"
    public class AddInTest : IDisposable
    {
        protected static string Root = FindRoot();
        protected Host host;
        protected List<string> dialogs = new List<string>();
        private Process server;
        private System.Windows.Forms.Timer dialogTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Handed to the add-in through PRINTING_SPOOL, so printed labels land in this file and
        /// tests can read them back.
        /// </summary>
        protected string spoolPath = Path.GetTempFileName();
        protected int port = FreePort();

        public AddInTest()
        {
            this.server = Process.Start(new ProcessStartInfo("python3", "server.py " + this.port) {
                WorkingDirectory = Path.Combine(Root, "stubs", "server"),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Blocks until the server writes its first line, so the workbook that points at it is
            // not opened before then.
            this.server.StandardOutput.ReadLine();
            // Drains stderr in the background so a full error pipe cannot stall the server.
            this.server.BeginErrorReadLine();
            // Set before Open, because Open starts the add-in and it must see the spool path.
            Environment.SetEnvironmentVariable("PRINTING_SPOOL", this.spoolPath);
            this.Open();
            // WinForms timer ticks run on the UI message loop, which a modal dialog keeps pumping,
            // so dialogs are answered while they block.
            this.dialogTimer.Interval = 50;
            this.dialogTimer.Tick += this.AnswerDialogs;
            this.dialogTimer.Start();
        }

        // Opens the example workbook, with the given commands after its own
        protected void Open(params string[] commands)
        {
            string workbookPath = Path.GetTempFileName();
            List<string> lines = new List<string>(File.ReadAllLines(Path.Combine(Root, "stubs", "ExcelHost", "workbook.txt")));
            // Writes this test's port into B4 of the configuration sheet, then returns to the
            // invoice sheet, where the given commands and the tests act.
            lines.AddRange(new string[] { "sheet Configurações (pt.hive)", "set B4 " + this.port, "sheet Facturas (pt.hive)" });
            lines.AddRange(commands);
            File.WriteAllLines(workbookPath, lines);
            this.host = new Host(workbookPath);
        }

        /// <summary>
        /// Joins every command's output; an empty string means no command printed anything.
        /// </summary>
        protected string Run(params string[] commands)
        {
            string output = "";
            foreach (string command in commands)
            {
                output += this.host.Run(command);
            }
            return output;
        }

        protected object Cell(string address)
        {
            // Value2 gives numbers as double and dates as OLE Automation doubles, hence 420.0
            // rather than 420 in the asserts.
            return ((Worksheet)this.host.Application.ActiveSheet).get_Range(address).Value2;
        }

        protected int Colour(string address)
        {
            return (int)((Worksheet)this.host.Application.ActiveSheet).get_Range(address).Interior.ColorIndex;
        }

        // The server stand-in's records, read through the add-in's own Service
        protected List<Dictionary<string, object>> Records(string collection, params string[] filters)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object> {
                { "filters[]", new List<object>(filters) }
            };
            return new Service(this.host.Application).GetSequence("tortador/" + collection + ".json", parameters);
        }

        private void AnswerDialogs(object sender, EventArgs e)
        {
            // Copied first because answering a dialog closes it, and OpenForms cannot change while
            // it is enumerated.
            List<Form> forms = new List<Form>();
            foreach (Form form in System.Windows.Forms.Application.OpenForms)
            {
                forms.Add(form);
            }
            foreach (Form form in forms)
            {
                // Every open form must have this private field; otherwise GetField returns null
                // and GetValue throws.
                object text = form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
                this.dialogs.Add(form.Text + "|" + text);
                form.DialogResult = DialogResult.Yes;
            }
        }

        protected static int FreePort()
        {
            // Port 0 makes the OS pick an unused loopback port, which is read back and then
            // released.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int freePort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return freePort;
        }

        protected static void WaitForPort(int serverPort)
        {
            // At most 100 retries 100 ms apart, about 10 s; the next failure is no longer caught
            // and the SocketException escapes.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    new TcpClient("127.0.0.1", serverPort).Close();
                    return;
                }
                catch (SocketException) when (attempt < 100)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        private static string FindRoot()
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            // If no ancestor holds "stubs", GetDirectoryName ends at null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(directory, "stubs")))
            {
                directory = Path.GetDirectoryName(directory);
            }
            return directory;
        }

        public void Dispose()
        {
            // The timer is stopped first so no tick runs during teardown.
            this.dialogTimer.Stop();
            this.server.Kill();
            // Waiting for the exit ensures the server is gone before the next test; tests never
            // run in parallel.
            this.server.WaitForExit();
        }
    }
}
