using System;

namespace LORVINOR.Foundation.Protocol.Xml
{
    /// <summary>
    /// Creates the element class for a parameter type. Types without an element class give null,
    /// which XmlParser leaves out of its lists.
    /// </summary>
    public static class ElementFactory
    {
        public static IElement createElement(Vsx.ParameterTypes type)
        {
            switch (type)
            {
                // Slider and textbox take the type, so the types sharing their shape keep it on save.
                case Vsx.ParameterTypes.Slider:
                case Vsx.ParameterTypes.Spinbox:
                    return new ElementSlider(type);
                case Vsx.ParameterTypes.Textbox:
                case Vsx.ParameterTypes.TextboxButton:
                    return new ElementTextbox(type);
                case Vsx.ParameterTypes.Circle:
                    return new ElementShapeCircle();
                case Vsx.ParameterTypes.Clear:
                    return new ElementShapeClear();
                case Vsx.ParameterTypes.Line:
                    return new ElementShapeLine();
                case Vsx.ParameterTypes.Pixel:
                    return new ElementShapePixel();
                case Vsx.ParameterTypes.Quad:
                    return new ElementShapeQuad();
                case Vsx.ParameterTypes.QuadDiagram:
                    return new ElementDiagramQuad();
                case Vsx.ParameterTypes.Rectangle:
                    return new ElementShapeRectangle();
                case Vsx.ParameterTypes.Text:
                    return new ElementShapeText();
                case Vsx.ParameterTypes.Tab:
                    return new ElementTab();
                case Vsx.ParameterTypes.Subtab:
                    return new ElementSubtab();
                case Vsx.ParameterTypes.Table:
                    return new ElementTable();
                default:
                    return null;
            }
        }
    }
}
