/*
 * Reads settings from fixed cells in column two of a caller-supplied Excel worksheet, and writes
 * back only the session id. Each getter reads the cell's Value2 and returns its text, trimmed. A
 * blank cell gives null, -1 or an empty array instead, depending on the getter. The class keeps no
 * state of its own: the row constants map each setting to its cell, so every read reflects the
 * worksheet as it is at call time.
 */
using System;

using Microsoft.Office.Interop.Excel;

namespace Tortador.Toolbox.Logic
{
    /// <summary>
    /// Abstract and holding only static members, so it is never instantiated and callers use the
    /// methods directly.
    /// </summary>
    public abstract class Configuration
    {
        /// <summary>
        /// Excel cell indexes are one-based, so this is column B, which holds every setting below.
        /// </summary>
        private static int CONFIGURATION_COLUMN = 2;
        /// <summary>
        /// Row numbers for each setting; rows 9–10, 12–21 and 27–28 are not read or written by this
        /// class.
        /// </summary>
        private static int PREFIX_ROW = 2;
        private static int HOST_ROW = 3;
        private static int PORT_ROW = 4;
        private static int PATH_ROW = 5;
        private static int SESSION_ID_ROW = 6;
        private static int USERNAME_ROW = 7;
        private static int PASSWORD_ROW = 8;
        private static int VAT_CLASS_ROW = 11;
        private static int SMTP_TYPE_ROW = 22;
        private static int SMTP_HOST_ROW = 23;
        private static int SMTP_PORT_ROW = 24;
        private static int SMTP_USERNAME_ROW = 25;
        private static int SMTP_PASSWORD_ROW = 26;
        private static int BUG_REPORT_SENDER_ROW = 29;
        private static int BUG_REPORT_RECEIVER_ROW = 30;

        #region Accessors
        public static string GetPrefix(Worksheet worksheet)
        {
            // A blank cell yields a null Value2, which is passed through as null; a cell holding
            // only whitespace becomes an empty string instead.
            object prefix = ((Range)worksheet.Cells[PREFIX_ROW, CONFIGURATION_COLUMN]).Value2;

            return prefix == null ? null : prefix.ToString().Trim();
        }

        public static string GetHost(Worksheet worksheet)
        {
            object host = ((Range)worksheet.Cells[HOST_ROW, CONFIGURATION_COLUMN]).Value2;

            return host == null ? null : host.ToString().Trim();
        }

        public static string GetPort(Worksheet worksheet)
        {
            object port = ((Range)worksheet.Cells[PORT_ROW, CONFIGURATION_COLUMN]).Value2;

            return port == null ? null : port.ToString().Trim();
        }

        public static string GetPath(Worksheet worksheet)
        {
            object path = ((Range)worksheet.Cells[PATH_ROW, CONFIGURATION_COLUMN]).Value2;

            return path == null ? null : path.ToString().Trim();
        }

        public static string GetSessionId(Worksheet worksheet)
        {
            object sessionId = ((Range)worksheet.Cells[SESSION_ID_ROW, CONFIGURATION_COLUMN]).Value2;

            return sessionId == null ? null : sessionId.ToString().Trim();
        }

        public static string GetUsername(Worksheet worksheet)
        {
            object username = ((Range)worksheet.Cells[USERNAME_ROW, CONFIGURATION_COLUMN]).Value2;

            return username == null ? null : username.ToString().Trim();
        }

        public static string GetPassword(Worksheet worksheet)
        {
            object password = ((Range)worksheet.Cells[PASSWORD_ROW, CONFIGURATION_COLUMN]).Value2;

            return password == null ? null : password.ToString().Trim();
        }

        public static string GetSmtpType(Worksheet worksheet)
        {
            object smtpType = ((Range)worksheet.Cells[SMTP_TYPE_ROW, CONFIGURATION_COLUMN]).Value2;

            return smtpType == null ? null : smtpType.ToString().Trim();
        }

        public static string GetSmtpHost(Worksheet worksheet)
        {
            object smtpHost = ((Range)worksheet.Cells[SMTP_HOST_ROW, CONFIGURATION_COLUMN]).Value2;

            return smtpHost == null ? null : smtpHost.ToString().Trim();
        }

        public static int GetSmtpPort(Worksheet configurationWorksheet)
        {
            // Unlike the string getters, a blank cell maps to -1. A numeric cell arrives as a
            // double, so 587 prints as "587" and parses; text that is not a whole number, such as
            // "25.5", makes Int32.Parse throw a FormatException.
            object smtpPort = ((Range)configurationWorksheet.Cells[Configuration.SMTP_PORT_ROW, Configuration.CONFIGURATION_COLUMN]).Value2;

            return smtpPort == null ? -1 : Int32.Parse(smtpPort.ToString().Trim());
        }

        public static string GetSmtpUsername(Worksheet worksheet)
        {
            object smtpUsername = ((Range)worksheet.Cells[SMTP_USERNAME_ROW, CONFIGURATION_COLUMN]).Value2;

            return smtpUsername == null ? null : smtpUsername.ToString().Trim();
        }

        public static string GetSmtpPassword(Worksheet worksheet)
        {
            object smtpPassword = ((Range)worksheet.Cells[SMTP_PASSWORD_ROW, CONFIGURATION_COLUMN]).Value2;

            return smtpPassword == null ? null : smtpPassword.ToString().Trim();
        }

        public static string GetBugReportSender(Worksheet worksheet)
        {
            object bugReportSender = ((Range)worksheet.Cells[BUG_REPORT_SENDER_ROW, CONFIGURATION_COLUMN]).Value2;

            return bugReportSender == null ? null : bugReportSender.ToString().Trim();
        }

        public static string[] GetBugReportReceivers(Worksheet worksheet)
        {
            // Only one cell is read, so the result has zero elements for a blank cell or exactly
            // one trimmed value otherwise; several receivers typed into that cell stay a single
            // string.
            object bugReportReceiver = ((Range)worksheet.Cells[BUG_REPORT_RECEIVER_ROW, CONFIGURATION_COLUMN]).Value2;

            return bugReportReceiver == null ? new string[0] : new string[1] { bugReportReceiver.ToString().Trim() };
        }

        public static string GetVatClass(Worksheet worksheet)
        {
            object vatClass = ((Range)worksheet.Cells[VAT_CLASS_ROW, CONFIGURATION_COLUMN]).Value2;

            return vatClass == null ? null : vatClass.ToString().Trim();
        }

        /// <summary>
        /// Overwrites the cell that GetSessionId reads, so the next GetSessionId on this worksheet
        /// returns this value, trimmed.
        /// </summary>
        public static void SetSessionId(Worksheet worksheet, string sessionId)
        {
            worksheet.Cells[SESSION_ID_ROW, CONFIGURATION_COLUMN] = sessionId;
        }
        #endregion
    }
}
