// Stand-in for the LiveCharts package (not served here): only the members the program calls.
// SeriesCollection is the chart's series list, ChartValues<T> a list of points, DateTimePoint a
// point of a time series.
using System;
using System.Collections.Generic;

namespace LiveCharts
{
    public class SeriesCollection : List<object> { }

    public class ChartValues<T> : List<T> { }
}

namespace LiveCharts.Defaults
{
    public class DateTimePoint
    {
        public DateTimePoint(DateTime dateTime, double value) { DateTime = dateTime; Value = value; }
        public DateTime DateTime { get; set; }
        public double Value { get; set; }
    }
}
