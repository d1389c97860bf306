/*
 * Holds the attributes shared by every parameter element and moves them between an XML node and
 * fields. LoadAttributesAndValue reads one node's attributes and builds an absolute location by
 * walking up towards the SETTINGS ancestor. It also takes configuration and settings versions from
 * ancestors. SaveAttributesAndValue writes the attributes back and leaves out most of them when
 * they still equal the initial field values. Value and Default are assigned through the virtual
 * ValueString and DefaultString properties, so subclasses parse their own text formats while
 * loading. Most properties only have getters over fields that loading fills, and sendValue raises
 * ValueChanged to listeners.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Drawing;

namespace LORVINOR.Foundation.Protocol.Xml
{    
    public abstract class ElementBase : IElement
    {
        /// <summary>
        /// Raised only by sendValue, with this element as the argument.
        /// </summary>
        public event ValueChangedEventHandler ValueChanged; 

        protected ElementBase() { }

        protected string _id = string.Empty;
        /// <summary>
        /// A field containing the item's id
        /// </summary>
        public string Id
        {
            get { return _id; }
        }

        protected string _name = string.Empty;
        /// <summary>
        /// A field containing the item's name
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        private string _absoluteLocation = string.Empty;
        /// <summary>
        /// A field containing the item's absolute location
        /// </summary>
        public string AbsoluteLocation
        {
            get { return _absoluteLocation; }
        }

        protected string _help = string.Empty;
        /// <summary>
        /// A field containing the item's help info
        /// </summary>
        public string Help
        {
            get { return _help; }
        }

        /// <summary>
        /// Starts true; loading sets it false for RESULT nodes or from the Enable attribute, and
        /// shape subclasses force it false after loading.
        /// </summary>
        protected bool _enable = true;
        /// <summary>
        /// A field containing the item's enable status
        /// </summary>
        public bool Enable
        {
            get { return _enable; }
        }

        protected bool _visible = true;
        /// <summary>
        /// A field containing the item's visible status
        /// </summary>
        public bool Visible
        {
            get { return _visible; }
        }

        /// <summary>
        /// Saving leaves out the UserLevel attribute while the value still equals this initial
        /// string.
        /// </summary>
        protected string _userLevel = "WWWWW";
        /// <summary>
        /// A field containing the item's user level
        /// </summary>
        public string UserLevel
        {
            get { return _userLevel; }
        }

        protected Color _color = Color.Black;
        /// <summary>
        /// A field containing the item's color
        /// </summary>
        public Color Color
        {
            get { return _color; }
        }

        protected Color _fillColor = Color.Black;
        /// <summary>
        /// A field containing the item's fill color
        /// </summary>
        public Color FillColor
        {
            get { return _fillColor; }
        }        

        protected string _time = string.Empty;
        /// <summary>
        /// A field containing the item's time
        /// </summary>
        public string Time
        {
            get { return _time; }
            set { _time = value; }
        }        

        private string _valueType = string.Empty;
        /// <summary>
        /// A field containing the item's value type
        /// </summary>
        public virtual string ValueType
        {
            get { return _valueType; }
        }

        private Vsx.ParameterTypes _type = Vsx.ParameterTypes.Unknown;
        /// <summary>
        /// The type of this element 
        /// </summary>
        public abstract Vsx.ParameterTypes Type { get; }

        protected string _valueString = string.Empty;
        /// <summary>
        /// A field containing the item's value string
        /// </summary>
        public virtual string ValueString
        {
            get { return _valueString; }
            set{ _valueString = value; }
        }

        protected string _defaultString = string.Empty;
        /// <summary>
        /// A field containing the item's default values
        /// </summary>
        public virtual string DefaultString
        {
            get { return _defaultString; }
            set { _defaultString = value; }
        }

        private string _relativeLocation = string.Empty;
        /// <summary>
        /// A field containing the item's relative location
        /// </summary>
        public string RelativeLocation
        {
            get { return _relativeLocation; }
        }

        private string _configurationId = string.Empty;
        /// <summary>
        /// A field containing the configuration ID
        /// </summary>
        public string ConfigurationId
        {
            get { return _configurationId; }
        }

        private string _configurationVersion = string.Empty;
        /// <summary>
        /// A field containing the configuration version
        /// </summary>
        public string ConfigurationVersion
        {
            get { return _configurationVersion; }
        }

        private string _settingsVersion = string.Empty;
        /// <summary>
        /// A field containing the settings version
        /// </summary>
        public string SettingsVersion
        {
            get { return _settingsVersion; }
        }

        /// <summary>
        /// Finds the first child PARAMETER whose Id equals paraID and returns its Value attribute.
        /// If there is no such child, or it has no Value attribute, a NullReferenceException is
        /// thrown.
        /// </summary>
        protected string getConstrainValue(XmlNode node, string paraID)
        {
            return node.SelectSingleNode("./PARAMETER[@Id='" + paraID + "']").Attributes["Value"].Value;
        }

        /// <summary>
        /// A field changes only when its attribute is present. Calling this twice on one instance
        /// therefore keeps values from the first node for any attributes the second node lacks.
        /// </summary>
        public virtual void LoadAttributesAndValue(XmlNode node)
        {
            // Id
            XmlNode subNode = node.Attributes.GetNamedItem(Vsx.Attributes.Id.ToString());
            if (subNode != null)
            {
                _id = subNode.Value;
            }

            // Name
            subNode = node.Attributes.GetNamedItem(Vsx.Attributes.Name.ToString());
            if (subNode != null)
            {
                _name = subNode.Value;
            }

            // Absolute Location 
            XmlNode workingNode = node;
            Stack<string> absLocationStack = new Stack<string>();
            string absLocation = string.Empty;
            subNode = workingNode.Attributes.GetNamedItem(Vsx.Attributes.Location.ToString());
            // A Location that does not start with '.' counts as already absolute. Otherwise the
            // path is built from the node and its ancestors.
            if (subNode != null && !subNode.Value.StartsWith("."))
            {
                absLocation = subNode.Value;
            }
            else
            {
                while (workingNode != null && workingNode.Attributes != null)
                {
                    // Direct children of SETTINGS contribute their Id instead of a Location, which
                    // forms the root segment of the path.
                    if (workingNode.ParentNode != null && workingNode.ParentNode.Name == Vsx.Elements.SETTINGS.ToString())
                    {
                        subNode = workingNode.Attributes.GetNamedItem(Vsx.Attributes.Id.ToString());
                    }
                    else
                    {
                        subNode = workingNode.Attributes.GetNamedItem(Vsx.Attributes.Location.ToString());
                    }

                    if (subNode != null)
                    {
                        absLocationStack.Push(subNode.Value);
                    }

                    // A SETTINGS node does not move upward, and the checks below end the walk when
                    // the parent is missing or is SETTINGS.
                    if (workingNode.Name != Vsx.Elements.SETTINGS.ToString())
                    {
                        workingNode = workingNode.ParentNode;
                    }

                    if (workingNode == null)
                    {
                        break;
                    }
                    else if (workingNode.Name == Vsx.Elements.SETTINGS.ToString())
                    {
                        break;
                    }
                }
                // Popping reverses the push order, so segments are joined from the outermost
                // ancestor to the node itself.
                while (absLocationStack.Count > 0)
                {
                    absLocation += absLocationStack.Pop();
                }
            }
            // Example: the node has Location ".C", its parent has ".B", and the grandparent sits
            // under SETTINGS with Id "A". The walk pushes ".C", ".B", "A" and pops them to
            // "A.B.C". Removing every dot gives "ABC"; a direct absolute "X.Y" likewise becomes
            // "XY".
            _absoluteLocation = absLocation.Replace(".", "");

            // Help
            subNode = node.Attributes.GetNamedItem(Vsx.Attributes.Help.ToString());
            if (subNode != null)
            {
                _help = subNode.Value;
            }

            // Enable 
            if (node.Name == Vsx.Elements.RESULT.ToString())
            {
                _enable = false;
            }
            else
            {
                subNode = node.Attributes.GetNamedItem(Vsx.Attributes.Enable.ToString());
                if (subNode != null)
                {
                    // Only the exact strings "1" and "true" enable; "True", "0" or any other text
                    // disables.
                    _enable = subNode.Value == "1" || subNode.Value == "true" ? true : false;
                }
            }

            // Visible
            subNode = node.Attributes.GetNamedItem(Vsx.Attributes.Visible.ToString());
            if (subNode != null)
            {
                _visible = subNode.Value == "1" || subNode.Value == "true" ? true : false;
            }

            // User level
            subNode = node.Attributes.GetNamedItem(Vsx.Attributes.UserLevel.ToString());
            if (subNode != null)
            {
                _userLevel = subNode.Value;
            }

            // Color
            subNode = node.Attributes.GetNamedItem(Vsx.Attributes.Color.ToString());
            if (subNode != null)
            {
                // ElementShapeBase reads this attribute again and supplies red when it is missing.
                _color = Vsx.getCurrentColor(subNode.Value);
            }

            // Value type
            subNode = node.Attributes.GetNamedItem(Vsx.Attributes.ValueType.ToString());
            if (subNode != null)
            {
                _valueType = subNode.Value;
            }

            // Relative Location 
            subNode = node.Attributes.GetNamedItem(Vsx.Attributes.Location.ToString());
            // Keeps the raw attribute, dots included, unlike the absolute location above.
            if (subNode != null)
            {
                _relativeLocation = subNode.Value;
            }

            // Type 
            subNode = node.Attributes.GetNamedItem(Vsx.Attributes.Type.ToString());
            if (subNode != null)
            {
                _type = Vsx.GetEnumFromString<Vsx.ParameterTypes>(subNode.Value);
            }

            // Value
            subNode = node.Attributes.GetNamedItem(Vsx.Attributes.Value.ToString());
            if (subNode != null)
            {
                // Goes through the virtual setter so a subclass parses the text. Default is
                // applied after Value.
                ValueString = subNode.Value;
            }

            // Default
            subNode = node.Attributes.GetNamedItem(Vsx.Attributes.Default.ToString());
            if (subNode != null)
            {
                DefaultString = subNode.Value;
            }

            // Configuration Attributes 
            workingNode = node;
            while (workingNode.ParentNode != null)
            {
                workingNode = workingNode.ParentNode;

                if (workingNode.Name == Vsx.Elements.CONFIGURATION.ToString())
                {
                    subNode = workingNode.Attributes.GetNamedItem(Vsx.Attributes.Id.ToString());
                    if (subNode != null)
                    {
                        _configurationId = subNode.Value;
                    }
                    subNode = workingNode.Attributes.GetNamedItem(Vsx.Attributes.Version.ToString());
                    if (subNode != null)
                    {
                        _configurationVersion = subNode.Value;
                    }
                    else
                    {
                        _configurationVersion = "1";
                    }
                }
                if (workingNode.Name == Vsx.Elements.SETTINGS.ToString())
                {
                    subNode = workingNode.Attributes.GetNamedItem(Vsx.Attributes.Version.ToString());
                    if (subNode != null)
                    {
                        _settingsVersion = subNode.Value;
                    }
                    else
                    {
                        _settingsVersion = "1";
                    }
                }
            }
        }

        /// <summary>
        /// Id, Name and Type are always written; the rest only when they differ from their initial
        /// values, so an omitted attribute loads back to the same default. FillColor, Time,
        /// AbsoluteLocation and the configuration values are not written here. Overrides such as
        /// ElementShapeText use doc to create extra attributes.
        /// </summary>
        public virtual void SaveAttributesAndValue(XmlDocument doc, OutputConfiguration configuration, XmlElement node)
        {
            node.SetAttribute(Vsx.Attributes.Id.ToString(), Id);
            node.SetAttribute(Vsx.Attributes.Name.ToString(), Name);
            if (RelativeLocation != string.Empty)
            {
                node.SetAttribute(Vsx.Attributes.Location.ToString(), RelativeLocation);
            }
            if (Help != string.Empty)
            {
                node.SetAttribute(Vsx.Attributes.Help.ToString(), Help);
            }
            // Only the disabled state is written, as "0", which loading reads as false.
            if (!Enable)
            {
                node.SetAttribute(Vsx.Attributes.Enable.ToString(), "0");
            }
            if (!Visible)
            {
                node.SetAttribute(Vsx.Attributes.Visible.ToString(), "0");
            }
            if (UserLevel != "WWWWW")
            {
                node.SetAttribute(Vsx.Attributes.UserLevel.ToString(), UserLevel);
            }
            if (Color != Color.Black)
            {
                node.SetAttribute(Vsx.Attributes.Color.ToString(), Color.ToString());
            }
            if (ValueType != string.Empty)
            {
                node.SetAttribute(Vsx.Attributes.ValueType.ToString(), ValueType);
            }
            node.SetAttribute(Vsx.Attributes.Type.ToString(), Type.ToString());
            if (ValueString != string.Empty)
            {
                node.SetAttribute(Vsx.Attributes.Value.ToString(), ValueString);
            }
            if (DefaultString != null && DefaultString != string.Empty)
            {
                node.SetAttribute(Vsx.Attributes.Default.ToString(), DefaultString);
            }
        }

        /// <summary>
        /// Invokes ValueChanged with this element; the null check skips the call when nobody has
        /// subscribed.
        /// </summary>
        public void sendValue()
        {
            if (ValueChanged != null)
            {
                ValueChanged(this);
            }
        }
    }
}
