using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace TubeWpfControls.RollMap
{
    // Replacement for Enum to avoid .net 4 dependency.
    [TypeConverter(typeof(RollDirectionConverter))]
    public sealed class RollDirection
    {
        /// <summary>
        /// These collections must stay declared above the instances, because field initializers run
        /// in order and the constructor fills them.
        /// </summary>
        private static readonly List<String> GUINamesList = new List<string>();
        static String[] GUINamesStrings = null;

        // Member Attributes
        private readonly String name, defaultGUIName;
        private readonly int value;
        /// <summary>
        /// Keys are stored lower-cased, so lookups are case-insensitive.
        /// </summary>
        private static readonly Dictionary<string, RollDirection> instanceName = new Dictionary<string, RollDirection>();
        private static readonly Dictionary<string, RollDirection> instanceGUI = new Dictionary<string, RollDirection>();
        private static readonly Dictionary<int, RollDirection> instanceValue = new Dictionary<int, RollDirection>();

        // Instances
        public static readonly RollDirection LeftRight = new RollDirection(0, "LeftToRight", "Left to right");
        public static readonly RollDirection RightLeft = new RollDirection(1, "RightToLeft", "Right to left");
        public static readonly RollDirection Default = LeftRight;

        // Constructor
        private RollDirection(int value, String name, String GUI)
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
        /// Built once from the labels in declaration order, and the cached array is shared by all
        /// callers.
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
        public static explicit operator string(RollDirection rollDirection)
        {
            return rollDirection.name;
        }
        
        // Converts name or Value to the proper class.  throws an exception if no match is found.
        public static explicit operator RollDirection(String str)
        {
            // Empty use default.
            if (String.IsNullOrWhiteSpace(str)) { return Default; }
            RollDirection edge;
            if(instanceName.TryGetValue(str.ToLowerInvariant(),out edge))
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
        public static explicit operator RollDirection(int val)
        {
            RollDirection edge;
            if(instanceValue.TryGetValue(val,out edge))
            {
                return edge;
            }
            throw new InvalidCastException();

        } 
    }
}
