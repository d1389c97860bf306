/*
 * Holds a numeric slider parameter of an XML element: value, default, range, step, decimal places,
 * unit and scale. LoadAttributesAndValue lets the base class read its part first, then reads each
 * slider attribute that is present and narrows the range with the constraint attributes.
 * SaveAttributesAndValue does the reverse after the base has written its part. Numbers are parsed
 * with the invariant culture and written by formatting with the current culture and replacing
 * commas with dots, so a comma decimal separator comes out as a dot.
 */
using System;
using System.Xml;
using System.Globalization;

namespace LORVINOR.Foundation.Protocol.Xml
{
    public class ElementSlider : ElementBase
    {
        #region private fields

        double _value;
        double _min;
        double _max;
        /// <summary>
        /// Defaults to 1.0, the one value SaveAttributesAndValue leaves out, so a step that was
        /// absent on load stays absent on save.
        /// </summary>
        double _step = 1.0;
        /// <summary>
        /// Zero when no DecimalPlaces attribute was read; zero is not written back.
        /// </summary>
        int _decimalPlaces;
        double _default;
        /// <summary>
        /// Empty means the attribute was absent; Save writes Unit and Scale only when they are
        /// non-empty.
        /// </summary>
        string _unit = string.Empty;
        string _scale = string.Empty;
        Vsx.ParameterTypes _type;

        #endregion

        #region constructor
        /// <summary>
        /// Type reports the value passed here, so the caller decides which parameter type this
        /// slider stands for.
        /// </summary>
        public ElementSlider(Vsx.ParameterTypes type)
        {
            _type = type;
        }

        #endregion

        #region public properties

        public double Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public double Min
        {
            get { return _min; }
            set { _min = value; }
        }

        public double Max
        {
            get { return _max; }
            set { _max = value; }
        }

        public double Step
        {
            get { return _step; }
            set { _step = value; }
        }

        public int DecimalPlaces
        {
            get { return _decimalPlaces; }
            set { _decimalPlaces = value; }
        }

        public double Default
        {
            get { return _default; }
            set { _default = value; }
        }

        public string Unit
        {
            get { return _unit; }
        }

        public string Scale
        {
            get { return _scale; }
        }

        public override string DefaultString
        {
            get
            {
                // ToString uses the current culture, so under a culture with a comma separator 2.5
                // formats as "2,5" and the replace turns it into "2.5".
                string temp = _default.ToString().Replace(',', '.');
                return temp;
            }
            set
            {
                // A string that does not parse sets _default to 0, because TryParse writes 0 to
                // its out argument on failure.
                Double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out _default);
            }
        }

        public override string ValueString
        {
            get
            {
                _value.ToString().Replace(',', '.');
                // Same dot-separated formatting as DefaultString.
                return _value.ToString().Replace(',', '.');
            }
            set
            {
                // As with the default, unparsable text sets the value to 0.
                Double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out _value);
            }
        }

        public override Vsx.ParameterTypes Type
        {
            get { return _type; }
        }

        #endregion

        #region public method

        public override void LoadAttributesAndValue(XmlNode node)
        {
            double min0 = Double.MaxValue;
            double max0 = Double.MinValue;
            XmlNode attribute;

            // The base class reads its shared attributes before the slider-specific ones.
            base.LoadAttributesAndValue(node);

            attribute = node.Attributes.GetNamedItem(Vsx.Attributes.Unit.ToString());
            if (attribute != null)
            {
                _unit = attribute.Value;
            }
            attribute = node.Attributes.GetNamedItem(Vsx.Attributes.Scale.ToString());
            if (attribute != null)
            {
                _scale = attribute.Value;
            }
            attribute = node.Attributes.GetNamedItem(Vsx.Attributes.Min.ToString());
            if (attribute != null)
            {
                // A Min, Max or Step that is present but unparsable sets its field to 0; a missing
                // attribute keeps the field's current value.
                Double.TryParse(attribute.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out _min);
            }
            attribute = node.Attributes.GetNamedItem(Vsx.Attributes.Max.ToString());
            if (attribute != null)
            {
                Double.TryParse(attribute.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out _max);
            }
            attribute = node.Attributes.GetNamedItem(Vsx.Attributes.Step.ToString());
            if (attribute != null)
            {
                Double.TryParse(attribute.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out _step);
            }
            attribute = node.Attributes.GetNamedItem(Vsx.Attributes.DecimalPlaces.ToString());
            if (attribute != null)
            {
                // Parsed with the current culture, unlike the double attributes.
                Int32.TryParse(attribute.Value, out _decimalPlaces);
            }
            // The constraints run in the order GE, LE, GT, LT, and each one only narrows the range
            // read above; GT and LT see the range as GE and LE already left it.
            attribute = node.Attributes.GetNamedItem(Vsx.Attributes.ConstrainGE.ToString());
            if (attribute != null)
            {
                // The constraint text is resolved against the parent node and parsed with the
                // invariant culture; if it does not parse, the limit stays as it is.
                if (Double.TryParse(getConstrainValue(node.ParentNode, attribute.Value), NumberStyles.Any, CultureInfo.InvariantCulture, out min0))
                {
                    // Math.Max only tightens: with Min 0 a constraint of 5 gives 5, while a
                    // constraint of -3 leaves 0.
                    _min = Math.Max(min0, _min);
                }
            }
            attribute = node.Attributes.GetNamedItem(Vsx.Attributes.ConstrainLE.ToString());
            if (attribute != null)
            {
                if (Double.TryParse(getConstrainValue(node.ParentNode, attribute.Value), NumberStyles.Any, CultureInfo.InvariantCulture, out max0))
                {
                    _max = Math.Min(max0, _max);
                }
            }
            attribute = node.Attributes.GetNamedItem(Vsx.Attributes.ConstrainGT.ToString());
            if (attribute != null)
            {
                if (Double.TryParse(getConstrainValue(node.ParentNode, attribute.Value), NumberStyles.Any, CultureInfo.InvariantCulture, out min0))
                {
                    // Strict lower bound: the tighter limit plus one, so Min 0 with a constraint
                    // of 5 gives 6, and Min 8 with a constraint of 5 gives 9.
                    _min = Math.Max(min0, _min) + 1;
                }
            }
            attribute = node.Attributes.GetNamedItem(Vsx.Attributes.ConstrainLT.ToString());
            if (attribute != null)
            {
                if (Double.TryParse(getConstrainValue(node.ParentNode, attribute.Value), NumberStyles.Any, CultureInfo.InvariantCulture, out max0))
                {
                    // Mirror of the GT case: Max 100 with a constraint of 50 gives 49.
                    _max = Math.Min(max0, _max) - 1;
                }
            }
        }

        public override void SaveAttributesAndValue(XmlDocument doc, OutputConfiguration configuration, XmlElement node)
        {
            base.SaveAttributesAndValue(doc, configuration, node);

            // Unit and Scale are written only when set, so an element loaded without them is saved
            // without them.
            if (Unit != string.Empty)
            {
                node.SetAttribute(Vsx.Attributes.Unit.ToString(), Unit);
            }
            if (Scale != string.Empty)
            {
                node.SetAttribute(Vsx.Attributes.Scale.ToString(), Scale);
            }
            // Min and Max are always written, even when 0, with a dot separator.
            node.SetAttribute(Vsx.Attributes.Min.ToString(), Min.ToString().Replace(',', '.'));
            node.SetAttribute(Vsx.Attributes.Max.ToString(), Max.ToString().Replace(',', '.'));
            // DecimalPlaces and Step are left out at their defaults, 0 and 1.0.
            if (DecimalPlaces != 0)
            {
                node.SetAttribute(Vsx.Attributes.DecimalPlaces.ToString(), DecimalPlaces.ToString());
            }
            if (Step != 1.0)
            {
                node.SetAttribute(Vsx.Attributes.Step.ToString(), Step.ToString().Replace(',', '.'));
            }
        }

        #endregion
    }
}
