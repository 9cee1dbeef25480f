/*
 * Builds a button look in code: a Border holding a centred ContentPresenter forms the visual tree,
 * and a trigger on IsMouseOver recolours that Border by name. Each read of the property builds and
 * returns a new template.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WpfLibrary
{
    public static class ViewTemplate
    {
        /// <summary>
        /// A flat button: a transparent Border named "Border" around the content, lit on mouse-over.
        /// </summary>
        public static ControlTemplate FlatButtonTemplate
        {
            get
            {
                FrameworkElementFactory borderElementFactory = new FrameworkElementFactory(typeof(Border));
                // The mouse-over setter finds this Border through its name, so renaming one
                // without the other breaks the hover colour.
                borderElementFactory.Name = "Border";
                borderElementFactory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
                borderElementFactory.SetValue(Border.PaddingProperty, new Thickness(2));
                borderElementFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));

                FrameworkElementFactory presenterElementFactory = new FrameworkElementFactory(typeof(ContentPresenter));
                presenterElementFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                presenterElementFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
                borderElementFactory.AppendChild(presenterElementFactory);

                Trigger mouseOverTrigger = new Trigger();
                mouseOverTrigger.Property = UIElement.IsMouseOverProperty;
                mouseOverTrigger.Value = true;
                // Alpha 0x40 makes the highlight a light tint over whatever lies behind the
                // button.
                mouseOverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x40, 0x99, 0xCC, 0xFF)), "Border"));

                ControlTemplate controlTemplate = new ControlTemplate(typeof(Button));
                controlTemplate.VisualTree = borderElementFactory;
                controlTemplate.Triggers.Add(mouseOverTrigger);
                return controlTemplate;
            }
        }
    }
}
