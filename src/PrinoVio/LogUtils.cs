/*
 * Collects text lines per ID in a static, process-wide dictionary and writes a collected block to
 * the Unity console on demand.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace PrinoVio
{
    public class LogUtils
    {
        public static Dictionary<string, StringBuilder> loggingData = new Dictionary<string, StringBuilder>();

        public static void Log(string ID, string content)
        {
            if (!loggingData.ContainsKey(ID))
            {
                loggingData[ID] = new StringBuilder();
            }
            // Each entry ends with a newline, so the printed block shows one entry per line.
            loggingData[ID].Append(content + System.Environment.NewLine);
        }

        public static void PrintLog(string ID, bool clearIt = true, bool printRegardless = false)
        {
            if (loggingData.ContainsKey(ID))
            {
                Debug.Log("Log for: " + ID + System.Environment.NewLine + loggingData[ID]);
                // With clearIt false the buffer stays, and later entries keep appending to it.
                if (clearIt)
                {
                    loggingData.Remove(ID);
                }
            }
            else if (printRegardless)
            {
                Debug.Log("NO LOG UNDER ID: " + ID);
            }
        }

        public static void LogMemoryUse(string id, bool useINMemoryLog = false)
        {
        }
    }
}
