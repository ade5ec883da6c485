/*
 * Stand-in for the Extended WPF Toolkit's WatermarkTextBox, which no registry here serves: a
 * TextBox that shows its WatermarkTemplate while it is empty. Only the members this suite calls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class WatermarkTextBox : TextBox
    {
        public static readonly DependencyProperty WatermarkTemplateProperty = DependencyProperty.Register(
            "WatermarkTemplate", typeof(DataTemplate), typeof(WatermarkTextBox),
            new PropertyMetadata(null, (d, e) => ((WatermarkTextBox)d).ShowWatermark()));

        public DataTemplate WatermarkTemplate
        {
            get { return (DataTemplate)GetValue(WatermarkTemplateProperty); }
            set { SetValue(WatermarkTemplateProperty, value); }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            ShowWatermark();
        }

        // The template is drawn as the background while the box is empty.
        private void ShowWatermark()
        {
            if (string.IsNullOrEmpty(Text) && WatermarkTemplate != null)
            {
                ContentPresenter presenter = new ContentPresenter { ContentTemplate = WatermarkTemplate };
                presenter.SetBinding(WidthProperty, new Binding("ActualWidth") { Source = this });
                Background = new VisualBrush(presenter) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top };
            }
            else
            {
                ClearValue(BackgroundProperty);
            }
        }
    }
}
