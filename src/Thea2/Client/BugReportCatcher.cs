using System;
using System.Collections;
using System.IO;
using System.Text;
using PrinoVio;
using Thea2.Common;
using UnityEngine;

namespace Thea2.Client
{
    /// <summary>
    /// The HUD's bug report button. In the shipped game this opened the EasyJira report form; that
    /// asset has no working part here, so the report is written as a text file under
    /// Application.persistentDataPath/BugReports (time, game and database version, the first
    /// critical log entry and the latest log entries) and a popup tells where it is.
    /// </summary>
    public class BugReportCatcher
    {
        public const string REPORT_FOLDER = "BugReports";

        private static bool opening;

        /// <summary>Run as a coroutine; a second click while a report is being made is ignored.</summary>
        public static IEnumerator OpenBugCatcher()
        {
            if (opening)
            {
                yield break;
            }
            opening = true;
            // The report describes the state after this frame has been drawn.
            yield return new WaitForEndOfFrame();

            string path = null;
            try
            {
                string folder = Path.Combine(Application.persistentDataPath, REPORT_FOLDER);
                Directory.CreateDirectory(folder);
                path = Path.Combine(folder, "report_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                File.WriteAllText(path, ProduceReport());
                Debug.Log("Bug report written to " + path);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Bug report could not be written: " + e.Message);
                path = null;
            }
            finally
            {
                opening = false;
            }

            if (UIManager.Get() != null)
            {
                PopupGeneral.OpenPopup(null, "UI_BUG_REPORT", path ?? "UI_BUG_REPORT_FAILED", "UI_OK");
            }
        }

        private static string ProduceReport()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Bug report " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("Game version: " + ReadSafely(DBVersionControl.GetGameVersion).Trim());
            sb.AppendLine("Database version: " + ReadSafely(DBVersionControl.GetDBVersion));
            sb.AppendLine();
            sb.AppendLine("First critical log entry:");
            sb.AppendLine(string.IsNullOrEmpty(TLog.firstCritical) ? "(none)" : TLog.firstCritical);
            sb.AppendLine();
            sb.AppendLine("Latest log entries:");
            foreach (string entry in TLog.GetRecentEntries())
            {
                sb.AppendLine(entry);
            }
            return sb.ToString();
        }

        private static string ReadSafely(Func<string> read)
        {
            try
            {
                return read() ?? string.Empty;
            }
            catch (Exception e)
            {
                return "(unknown: " + e.Message + ")";
            }
        }
    }
}
