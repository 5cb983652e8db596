/*
 * Stand-in for the OxyPlot WPF renderer: plot controls that hold their series and axes, or a
 * PlotModel, and draw nothing.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using OxyPlot.Axes;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class Plot : Control
    {
        public Plot()
        {
            Series.CollectionChanged += AddChildren;
            Axes.CollectionChanged += AddChildren;
        }

        public ObservableCollection<Series> Series { get; } = new ObservableCollection<Series>();

        public ObservableCollection<Axis> Axes { get; } = new ObservableCollection<Axis>();

        public void ResetAllAxes() { }

        public void InvalidatePlot(bool updateData = true) { }

        // Series and axes become logical children, so their bindings see the plot's DataContext.
        private void AddChildren(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (var item in e.NewItems ?? new object[0])
                AddLogicalChild(item);
        }
    }

    public class Series : FrameworkElement
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(Series));
        public static readonly DependencyProperty DataFieldXProperty =
            DependencyProperty.Register(nameof(DataFieldX), typeof(string), typeof(Series));
        public static readonly DependencyProperty DataFieldYProperty =
            DependencyProperty.Register(nameof(DataFieldY), typeof(string), typeof(Series));

        public IEnumerable ItemsSource { get { return (IEnumerable)GetValue(ItemsSourceProperty); } set { SetValue(ItemsSourceProperty, value); } }
        public string DataFieldX { get { return (string)GetValue(DataFieldXProperty); } set { SetValue(DataFieldXProperty, value); } }
        public string DataFieldY { get { return (string)GetValue(DataFieldYProperty); } set { SetValue(DataFieldYProperty, value); } }
    }

    public class LineSeries : Series
    {
    }

    public class Axis : FrameworkElement
    {
        public static readonly DependencyProperty PositionProperty =
            DependencyProperty.Register(nameof(Position), typeof(AxisPosition), typeof(Axis), new PropertyMetadata(AxisPosition.Left));
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(Axis), new PropertyMetadata(double.NaN));
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(Axis), new PropertyMetadata(double.NaN));
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(Axis));

        public AxisPosition Position { get { return (AxisPosition)GetValue(PositionProperty); } set { SetValue(PositionProperty, value); } }
        public double Minimum { get { return (double)GetValue(MinimumProperty); } set { SetValue(MinimumProperty, value); } }
        public double Maximum { get { return (double)GetValue(MaximumProperty); } set { SetValue(MaximumProperty, value); } }
        public string Title { get { return (string)GetValue(TitleProperty); } set { SetValue(TitleProperty, value); } }
    }

    public class LinearAxis : Axis
    {
    }

    public class PlotView : Control
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register(nameof(Model), typeof(PlotModel), typeof(PlotView));

        public PlotModel Model { get { return (PlotModel)GetValue(ModelProperty); } set { SetValue(ModelProperty, value); } }
    }
}
