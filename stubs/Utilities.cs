// Stand-in for the shared utilities library (AutoMate.Utilities.v11): debug settings, password
// decryption, edition, runtime settings file, plug-in folder, and a window enumerator that sees
// this process's open forms (Mono has no user32).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.Serialization;
using AutoMate.Constructs.v11;

namespace AutoMate.Utilities.v11
{
    /// <summary>
    /// Reads AutoMateDebugSettings.xml beside the program, e.g.
    /// &lt;AutoMateDebugSettings&gt;&lt;TaskHost Enabled="true" OutputToDebugFile="true" OutputDebugFilename="/tmp/debug.log"/&gt;&lt;/AutoMateDebugSettings&gt;;
    /// without the file everything is off.
    /// </summary>
    public class AutoMateDebugSettings
    {
        public class DebugSection
        {
            public bool Enabled { get; set; }
            public bool OutputToDebugFile { get; set; }
            public string OutputDebugFilename { get; set; }
        }

        public DebugSection TaskHost { get; } = new DebugSection();

        public AutoMateDebugSettings()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoMateDebugSettings.xml");
            XElement section = File.Exists(file) ? XElement.Load(file).Element("TaskHost") : null;
            if (section != null)
            {
                TaskHost.Enabled = (bool?)section.Attribute("Enabled") ?? false;
                TaskHost.OutputToDebugFile = (bool?)section.Attribute("OutputToDebugFile") ?? false;
                TaskHost.OutputDebugFilename = (string)section.Attribute("OutputDebugFilename");
            }
        }
    }

    public static class StringManager
    {
        /// <summary>
        /// Base64 of the UTF-8 bytes XOR-ed with the key's UTF-8 bytes, repeated; the text comes
        /// back unchanged when the key is empty, it is not Base64 or the bytes are not UTF-8.
        /// </summary>
        public static string DecryptAutoMateString(string text, string key)
        {
            if (string.IsNullOrEmpty(key))
                return text;
            try
            {
                byte[] data = Convert.FromBase64String(text);
                byte[] keyBytes = Encoding.UTF8.GetBytes(key);
                for (int i = 0; i < data.Length; i++)
                    data[i] ^= keyBytes[i % keyBytes.Length];
                return new UTF8Encoding(false, true).GetString(data);
            }
            catch (FormatException)
            {
                return text;
            }
            catch (ArgumentException)
            {
                return text;
            }
        }
    }

    public static class InfoManager
    {
        /// <summary>
        /// The edition stand-in answers the plain edition.
        /// </summary>
        public static bool IsBPA => false;
    }

    public static class RuntimeSettingsUtilities
    {
        public static TaskServicePreferencesConstruct RuntimeSettingsFromFile(string file)
        {
            using (FileStream stream = File.OpenRead(file))
                return (TaskServicePreferencesConstruct)new XmlSerializer(typeof(TaskServicePreferencesConstruct)).Deserialize(stream);
        }
    }

    public class PluginCoordinator
    {
        public string PluginFolder { get; }

        public PluginCoordinator(string pluginFolder)
        {
            PluginFolder = pluginFolder;
        }
    }

    public static class WindowEnumerator
    {
        public struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        public static List<IntPtr> FindAllWindows()
        {
            List<IntPtr> windows = new List<IntPtr>();
            foreach (Form form in Application.OpenForms)
                windows.Add(form.Handle);
            return windows;
        }

        public static string GetWindowClassName(IntPtr window)
        {
            return Control.FromHandle(window)?.GetType().Name ?? string.Empty;
        }

        public static bool GetWindowRect(IntPtr window, out RECT rect)
        {
            Control control = Control.FromHandle(window);
            rect = control == null ? new RECT() : new RECT { Left = control.Left, Top = control.Top, Right = control.Right, Bottom = control.Bottom };
            return control != null;
        }
    }
}
