/*
 * Holds the program-wide state in static members and loads and saves the settings files. Both
 * settings property setters and the static constructor set settings.mSystemSettings, so the job
 * settings point at the current machine settings whichever object is replaced last.
 * ReInitFromDirectory fills the machine settings from XML files and the job settings from
 * job_settings.ini; SaveSettings, SaveAllSettings and SaveJob write them back. The ini format is
 * built by reflection: WriteIni and ReadIni walk IniMembers recursively and form member-path keys,
 * while IsSimple, ElementType, ToIni and FromIni decide how each value is written and parsed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Serialization;
using TubeHardware;
using TubeSystem;

namespace TubeBase
{
    /// <summary> The global data of TubeScan: settings, production state, memory, statistics and the event hubs </summary>
    public static class GD
    {
        /// <summary>
        /// File names within a configuration or job folder. The job settings use the ini format,
        /// the others XML.
        /// </summary>
        public const string DefinitionFileName = "definition.xml";
        public const string JobSettingsFileName = "job_settings.ini";
        public const string CylinderSettingsFileName = "cylinder_settings.xml";
        public const string TCCalibrationSettingsFileName = "tc_calibration_settings.xml";

        #region Global objects
        public static tsMemory Memory;
        private static nqSettings settings = new nqSettings();
        private static nqSystemSettings systemSettings = new nqSystemSettings();
        /// <summary>
        /// Replacing the job settings relinks them to the current machine settings, so code that
        /// reaches the machine settings through Settings sees the current object.
        /// </summary>
        public static nqSettings Settings { get { return settings; } private set { settings = value; settings.mSystemSettings = systemSettings; } }
        /// <summary>
        /// Replacing the machine settings also updates the link inside the current job settings.
        /// </summary>
        public static nqSystemSettings SystemSettings { get { return systemSettings; } private set { systemSettings = value; settings.mSystemSettings = value; } }
        public static nqProduction Production { get; private set; } = new nqProduction();
        public static tsTCProductionData TCProduction { get; private set; } = new tsTCProductionData();
        public static nqStatistics Statistic { get; private set; } = new nqStatistics();
        public static nqStatisticsFI StatisticFI { get; private set; } = new nqStatisticsFI();
        public static nqSystemProvider SystemProvider { get; } = new nqSystemProvider();
        public static nqDebugProvider Debug { get; } = new nqDebugProvider();
        public static nqManagedMemory ManagedMemory { get; } = new nqManagedMemory();
        public static nqStartParams StartParams { get; } = new nqStartParams();
        public static uEyeThreadClass Vision { get; private set; }
        /// <summary> records the raw stripes for the simulation; without a file name pattern it records nothing </summary>
        public static nqCameraStreamWriter CameraStreamWriter { get; set; } = new nqCameraStreamWriter("", 0, nqCameraWriterOptions.cwoRecordAll);

        private static object strobeWindow;
        /// <summary> the live view window (a WPF window) </summary>
        public static System.Windows.Window StrobeWindow { get { return (System.Windows.Window)strobeWindow; } set { strobeWindow = value; } }

        /// <summary> the folder the settings were loaded from and are saved to </summary>
        public static string ConfigDirectory { get; private set; } = "";

        /// <summary>
        /// The field initialisers create both settings objects, and this constructor joins them
        /// before any member of GD is used.
        /// </summary>
        static GD()
        {
            settings.mSystemSettings = systemSettings;
        }

        public static void SetThreadClassObject(uEyeThreadClass aThreadClassObject)
        {
            Vision = aThreadClassObject;
        }
        #endregion

        #region Derived values
        /// <summary>
        /// Reads the screen DPI from a Graphics for the desktop (window handle zero) and rounds it.
        /// The Graphics is disposed after each read, and each access queries it anew.
        /// </summary>
        public static int SystemParametersDpiX { get { using (var g = Graphics.FromHwnd(IntPtr.Zero)) return (int)Math.Round(g.DpiX); } }
        public static int SystemParametersDpiY { get { using (var g = Graphics.FromHwnd(IntPtr.Zero)) return (int)Math.Round(g.DpiY); } }

        /// <summary> lines the web runs at the current speed until the machine reacts to a final stop </summary>
        public static long DynStopDistance_Lines
        {
            get
            {
                // Metres per second times milliseconds gives millimetres. Example: 2 m/s and a
                // reaction time of 150 ms give 300 mm.
                double distance_mm = Statistic.HardwareBasedShortAverageMachineSpeed_m_per_sec * SystemSettings.FinalStopReactionTime_ms;
                // Example: at 0.1 mm per line and a correction factor of 1.0, the 300 mm become
                // 3000 lines.
                return (long)Math.Round(distance_mm / Settings.CameraResolution_mm * Settings.StaticStripeCorrectionFactor);
            }
        }

        public static object MethInvoke(Control aTarget, Delegate aMethod)
        {
            // Control.Invoke runs the delegate on the thread that owns the control, blocks until
            // it finishes, and returns its return value (null for a void delegate).
            return aTarget.Invoke(aMethod);
        }
        #endregion

        #region Load and save
        /// <summary>
        /// Loads the settings of a folder; a file that is missing gives the defaults.
        /// aReInitAll: the production state, the statistics and the traversing camera state start anew.
        /// aJobOnly: the folder is a job folder, only the job settings are loaded (the machine settings stay).
        /// </summary>
        public static void ReInitFromDirectory(string aDirectory, bool aReInitAll, bool aJobOnly)
        {
            // A job folder leaves ConfigDirectory and the machine settings untouched, so later
            // SaveSettings calls still write to the machine folder.
            if (!aJobOnly)
            {
                // ConfigDirectory and SystemSettings must be set before the two loads below, which
                // read from ConfigDirectory and store into the new SystemSettings object.
                ConfigDirectory = aDirectory;
                SystemSettings = LoadXml<nqSystemSettings>(Path.Combine(aDirectory, DefinitionFileName)) ?? new nqSystemSettings();
                LoadCylinderSettings();
                LoadTCCalibrationSettings();
            }
            // The job settings are replaced as a whole object. Values missing from the ini
            // therefore keep the defaults of a new nqSettings, not the previous job's values.
            Settings = LoadIni<nqSettings>(Path.Combine(aDirectory, JobSettingsFileName)) ?? new nqSettings();
            // Without aReInitAll, the production state and the statistics carry over unchanged.
            if (aReInitAll)
            {
                Production = new nqProduction();
                TCProduction = new tsTCProductionData();
                Statistic = new nqStatistics();
                StatisticFI = new nqStatisticsFI();
            }
        }

        /// <summary> machine and job settings into the configuration folder </summary>
        public static void SaveSettings()
        {
            Directory.CreateDirectory(ConfigDirectory);
            // The save time is stamped in UTC ticks before writing, so the definition file carries
            // it.
            SystemSettings.SaveTicks = DateTime.UtcNow.Ticks;
            SaveXml(Path.Combine(ConfigDirectory, DefinitionFileName), SystemSettings);
            SaveIni(Path.Combine(ConfigDirectory, JobSettingsFileName), Settings);
        }

        /// <summary> all settings into a folder (emergency save) </summary>
        public static void SaveAllSettings(string aDirectory)
        {
            // Unlike SaveSettings, this also writes the cylinder and calibration settings, and it
            // leaves SaveTicks unchanged.
            Directory.CreateDirectory(aDirectory);
            SaveXml(Path.Combine(aDirectory, DefinitionFileName), SystemSettings);
            SaveIni(Path.Combine(aDirectory, JobSettingsFileName), Settings);
            SaveXml(Path.Combine(aDirectory, CylinderSettingsFileName), SystemSettings.CylinderSettings);
            SaveXml(Path.Combine(aDirectory, TCCalibrationSettingsFileName), SystemSettings.TraversingCameraCalibrationSettings);
        }

        /// <summary> the job settings and the reference image into the job's folder </summary>
        public static void SaveJob(string aJobName)
        {
            string jobDirectory = Path.Combine(nqDirectory.pathJobs, aJobName);
            Directory.CreateDirectory(jobDirectory);
            SaveIni(Path.Combine(jobDirectory, JobSettingsFileName), Settings);
            // The image is written only when a reference exists and Memory is set; otherwise the
            // job folder gets only the ini.
            if (Production.ReferenceImagePresent && Memory != null)
            {
                int extraLines = Production.NumberOfInvisibleExtraLinesBeforeAndAfterRepeat;
                // The line range is derived from the four stacked repeats (4 x RowsInUse), widened
                // by the invisible extra lines on both sides.
                using (Bitmap reference = Memory.mReference.ToBitmap(false, -extraLines, 4 * Memory.mReference.RowsInUse + extraLines))
                {
                    reference.Save(Path.Combine(jobDirectory, nqFile.ReferenceFileName));
                }
            }
        }

        public static void LoadCylinderSettings()
        {
            SystemSettings.CylinderSettings = LoadXml<nqCylinderSettings>(Path.Combine(ConfigDirectory, CylinderSettingsFileName)) ?? new nqCylinderSettings();
        }

        public static void SaveCylinderSettings()
        {
            Directory.CreateDirectory(ConfigDirectory);
            SaveXml(Path.Combine(ConfigDirectory, CylinderSettingsFileName), SystemSettings.CylinderSettings);
        }

        private static void LoadTCCalibrationSettings()
        {
            SystemSettings.TraversingCameraCalibrationSettings = LoadXml<nqTraversingCameraCalibrationSettings>(Path.Combine(ConfigDirectory, TCCalibrationSettingsFileName)) ?? new nqTraversingCameraCalibrationSettings();
        }

        public static void SaveTCCalibrationSettings()
        {
            Directory.CreateDirectory(ConfigDirectory);
            SaveXml(Path.Combine(ConfigDirectory, TCCalibrationSettingsFileName), SystemSettings.TraversingCameraCalibrationSettings);
        }
        #endregion

        #region Files
        private static T LoadXml<T>(string aFileName) where T : class
        {
            // Returning null for a missing file lets callers fall back to defaults with ??. A file
            // that exists but cannot be parsed makes the XmlSerializer throw.
            if (!File.Exists(aFileName)) return null;
            using (var reader = File.OpenRead(aFileName)) return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        private static void SaveXml<T>(string aFileName, T aValue)
        {
            // File.Create overwrites an existing file.
            using (var writer = File.Create(aFileName)) new XmlSerializer(typeof(T)).Serialize(writer, aValue);
        }

        // job_settings.ini: one "key=value" line per value; keys are member paths ("IlluminationSetting.UVLightOn", "Lanes[3].width"),
        // lists give their count ("Lanes.Count") and, when an element is of a derived type, its type ("ExclusionRegions[0].Type")
        private static T LoadIni<T>(string aFileName) where T : class, new()
        {
            if (!File.Exists(aFileName)) return null;
            // Skips lines without '=' and lines starting with ';'. Each line splits at its first
            // '=' only, so values may contain '='. Keys are trimmed but values are not, and a key
            // that appears twice makes ToDictionary throw. Example: 'Lanes[3].width=120' gives key
            // Lanes[3].width and value 120.
            var values = File.ReadAllLines(aFileName).Where(l => l.Contains('=') && !l.StartsWith(";"))
                .Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(kv => kv[0].Trim(), kv => kv[1]);
            // Reads into a fresh object, so members without a key keep their constructor defaults.
            return (T)ReadIni(new T(), "", values);
        }

        private static void SaveIni(string aFileName, object aValue)
        {
            var lines = new List<string>();
            WriteIni(aValue, "", lines);
            File.WriteAllLines(aFileName, lines);
        }

        private static IEnumerable<Tuple<string, Type, Func<object, object>, Action<object, object>>> IniMembers(Type aType)
        {
            // Yields public instance properties that are readable and have a public setter, no
            // index parameters and no XmlIgnore, then public non-readonly fields without
            // XmlIgnore. Each tuple holds the name, declared type, getter and setter.
            foreach (var p in aType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.GetSetMethod() != null && !p.IsDefined(typeof(XmlIgnoreAttribute), true))
                    yield return Tuple.Create<string, Type, Func<object, object>, Action<object, object>>(p.Name, p.PropertyType, p.GetValue, p.SetValue);
            foreach (var f in aType.GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (!f.IsInitOnly && !f.IsDefined(typeof(XmlIgnoreAttribute), true))
                    yield return Tuple.Create<string, Type, Func<object, object>, Action<object, object>>(f.Name, f.FieldType, f.GetValue, f.SetValue);
        }

        private static bool IsSimple(Type aType)
        {
            // Nullable types count by their underlying type, so int? is simple just like int.
            aType = Nullable.GetUnderlyingType(aType) ?? aType;
            return aType.IsPrimitive || aType.IsEnum || aType == typeof(string) || aType == typeof(decimal);
        }

        private static Type ElementType(Type aType)
        {
            if (aType.IsArray) return aType.GetElementType();
            // Arrays, generic types implementing the non-generic IList (such as List<T>), and
            // IList<T> itself have an element type. Other types, including other collections,
            // return null and are then written as nested objects or skipped.
            return aType.IsGenericType && (typeof(IList).IsAssignableFrom(aType) || aType.GetGenericTypeDefinition() == typeof(IList<>)) ? aType.GetGenericArguments()[0] : null;
        }

        private static string ToIni(object aValue)
        {
            // double and float use the round-trip format R, so a value reads back bit for bit.
            // Other formattable values, such as numbers and enums, use the invariant culture; bool
            // and string use ToString.
            return aValue is IFormattable ? ((IFormattable)aValue).ToString(aValue is double || aValue is float ? "R" : null, CultureInfo.InvariantCulture) : aValue.ToString();
        }

        private static object FromIni(string aText, Type aType)
        {
            aType = Nullable.GetUnderlyingType(aType) ?? aType;
            // Enums parse by name and everything else with the invariant culture, matching what
            // ToIni writes.
            return aType.IsEnum ? Enum.Parse(aType, aText) : Convert.ChangeType(aText, aType, CultureInfo.InvariantCulture);
        }

        private static void WriteIni(object aObject, string aPrefix, List<string> aLines)
        {
            // Interface-typed members that are not lists are skipped; other non-simple, non-list
            // values recurse with the prefix "key.".
            foreach (var m in IniMembers(aObject.GetType()))
            {
                object value = m.Item3(aObject);
                string key = aPrefix + m.Item1;
                Type elementType = ElementType(m.Item2);
                // A null member writes no line and so keeps its default on load.
                if (value == null) continue;
                // A simple value writes one key=value line. A list of simple values (the next
                // branch) writes one line joined by ';', so an int array 1, 2, 3 gives
                // 'Key=1;2;3'.
                if (IsSimple(m.Item2)) aLines.Add(key + "=" + ToIni(value));
                else if (elementType != null && IsSimple(elementType)) aLines.Add(key + "=" + string.Join(";", ((IList)value).Cast<object>().Select(ToIni)));
                else if (elementType != null)
                {
                    // Lists of objects write their count, then each element under the prefix
                    // key[i]. An element whose runtime type differs from the declared element type
                    // also writes its assembly-qualified type, so ReadIni can create it.
                    var list = (IList)value;
                    aLines.Add(key + ".Count=" + list.Count);
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i].GetType() != elementType) aLines.Add(key + "[" + i + "].Type=" + list[i].GetType().AssemblyQualifiedName);
                        WriteIni(list[i], key + "[" + i + "].", aLines);
                    }
                }
                else if (elementType == null && !m.Item2.IsInterface) WriteIni(value, key + ".", aLines);
            }
        }

        private static object ReadIni(object aObject, string aPrefix, Dictionary<string, string> aValues)
        {
            foreach (var m in IniMembers(aObject.GetType()))
            {
                string key = aPrefix + m.Item1, text;
                Type elementType = ElementType(m.Item2);
                // Each member is set only when its key is found; otherwise it keeps its current
                // value.
                if (IsSimple(m.Item2))
                {
                    if (aValues.TryGetValue(key, out text)) m.Item4(aObject, FromIni(text, m.Item2));
                }
                else if (elementType != null && (IsSimple(elementType) ? aValues.TryGetValue(key, out text) : aValues.TryGetValue(key + ".Count", out text)))
                {
                    // Simple lists split at ';' and drop empty entries, so 'Key=' reads as an
                    // empty list. Object lists create count elements, each of the recorded .Type
                    // or else the declared element type, and fill them recursively. Example:
                    // 'Lanes.Count=8' creates eight elements, and element 3 reads keys such as
                    // Lanes[3].width.
                    var items = IsSimple(elementType)
                        ? text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(t => FromIni(t, elementType)).ToList()
                        : Enumerable.Range(0, int.Parse(text)).Select(i =>
                        {
                            string type;
                            // Type.GetType with throwOnError true throws when the recorded type
                            // cannot be found.
                            var item = Activator.CreateInstance(aValues.TryGetValue(key + "[" + i + "].Type", out type) ? Type.GetType(type, true) : elementType);
                            return ReadIni(item, key + "[" + i + "].", aValues);
                        }).ToList();
                    // Arrays are created at their final length and filled by index.
                    // Interface-typed members get a List<T>, other list types a new instance of
                    // the declared type. The new list replaces the old one entirely.
                    IList list = m.Item2.IsArray ? Array.CreateInstance(elementType, items.Count) : (IList)Activator.CreateInstance(m.Item2.IsInterface ? typeof(List<>).MakeGenericType(elementType) : m.Item2);
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (m.Item2.IsArray) list[i] = items[i];
                        else list.Add(items[i]);
                    }
                    m.Item4(aObject, list);
                }
                else if (elementType == null && !m.Item2.IsInterface && aValues.Keys.Any(k => k.StartsWith(key + ".")))
                {
                    // A nested object is read only when some key starts with its prefix. The
                    // existing value is reused, or a new one is created when it is null, and then
                    // assigned back; this is needed for value types, whose getter returns a boxed
                    // copy.
                    m.Item4(aObject, ReadIni(m.Item3(aObject) ?? Activator.CreateInstance(m.Item2), key + ".", aValues));
                }
            }
            return aObject;
        }
        #endregion
    }
}
