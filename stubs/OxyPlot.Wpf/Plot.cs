/*
 * Stand-in for the OxyPlot WPF renderer: a plot control that draws nothing.
 */
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class Plot : Control
    {
        public void ResetAllAxes() { }

        public void InvalidatePlot(bool updateData = true) { }
    }
}
