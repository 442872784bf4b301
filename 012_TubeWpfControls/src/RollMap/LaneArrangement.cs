using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;

namespace TubeWpfControls.RollMap
{
    // Replacement for Enum to avoid .net 4 dependency.
    [TypeConverter(typeof(LaneArrangementConverter))]
    public sealed class LaneArrangement
    {
         /// <summary>
         /// These lists and dictionaries must stay declared above the instances. Static field
         /// initializers run in textual order, and each constructor call below registers itself in
         /// them.
         /// </summary>
         private static readonly List<String> GUINamesList = new List<string>();
        static  String[] GUINamesStrings = null;

        // Member Attributes
        private readonly String name, defaultGUIName;
        private readonly int value;

        /// <summary>
        /// Keys are lower-cased with the invariant culture, so name and label lookups ignore case.
        /// </summary>
        private static readonly Dictionary<string, LaneArrangement> instanceName = new Dictionary<string, LaneArrangement>();
        private static readonly Dictionary<string, LaneArrangement> instanceGUI = new Dictionary<string, LaneArrangement>();
        private static readonly Dictionary<int, LaneArrangement> instanceValue = new Dictionary<int, LaneArrangement>();

        // Instances
        public static readonly LaneArrangement UpDown = new LaneArrangement(0, "UpToDown","Up to down");
        public static readonly LaneArrangement DownUp = new LaneArrangement(1, "DownToUp","Down to Up");
        public static readonly LaneArrangement Default = UpDown;

        // Constructor
        private LaneArrangement(int value, String name, String GUI)
        {
            this.name = name;
            this.value = value;
            this.defaultGUIName = GUI;
            instanceName[name.ToLowerInvariant()] = this;
            instanceValue[value] = this;
            instanceGUI[GUI.ToLowerInvariant()] = this;
            GUINamesList.Add(GUI);

        }

        // ToString Method converts to Name of Value
        public override String ToString()
        {
            return name;
        }
        public String ToGuiString()
        {
            //Get Translated value based on name property.
            return defaultGUIName;
        }
        /// <summary>
        /// Built on first call and then reused, so every caller gets the same array. All instances
        /// already exist by then because they are created during static initialization.
        /// </summary>
        public static string[] GUINames()
        {
            if (GUINamesStrings == null)
            {
                GUINamesStrings = GUINamesList.ToArray();
            }
            return GUINamesStrings;
        }

        // Returns the string name of the class.
        public static explicit operator string(LaneArrangement LaneArrangement)
        {
            return LaneArrangement.name;
        }
        
        // Converts name or Value to the proper class.  throws an exception if no match is found.
        public static explicit operator LaneArrangement(String str)
        {
           // Empty use default.
           if (String.IsNullOrWhiteSpace(str))
           {
              return Default;
           }
            LaneArrangement edge;

            if (instanceName.TryGetValue(str.ToLowerInvariant(), out edge))
            {
                return edge;
            }
            else if (instanceGUI.TryGetValue(str.ToLowerInvariant(), out edge))
            {
                return edge;
            }
            throw new InvalidCastException();
        }
        // Converts the file defines value to the right class.  throws and exception if no match is found
        public static explicit operator LaneArrangement(int val)
        {
            LaneArrangement edge;
            if(instanceValue.TryGetValue(val,out edge))
            {
                return edge;
            }
            throw new InvalidCastException();
        } 
    }
}
