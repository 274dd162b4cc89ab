/*
 * WPF one-way value converters that turn worker status and log levels into brushes, text and
 * visibility for bindings. Each converter falls back to a fixed result for values it doesn't
 * recognise, including null. Each ConvertBack throws NotSupportedException.
 */
using ScoreboardConnectLib.Helpers;
using static ScoreboardConnectLib.Worker;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace ScoreboardConnectApp.Helpers
{
    public class StatusToBrushConverter : IValueConverter
    {
        /// <summary>
        /// The brushes are built once and shared by every converter instance. ConvertFromString
        /// returns object, hence the cast and the null-forgiving operator.
        /// </summary>
        public static readonly Brush Connected    = (Brush)new BrushConverter().ConvertFromString("#22c55e")!; // green-500
        public static readonly Brush Pending      = (Brush)new BrushConverter().ConvertFromString("#f59e0b")!; // amber-500
        public static readonly Brush Disconnected = (Brush)new BrushConverter().ConvertFromString("#ef4444")!; // red-500

        /// <summary>
        /// Only Pending and Started get their own brush. Every other WorkerStatus value, and any
        /// value that is not a WorkerStatus, maps to Disconnected.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is WorkerStatus s ? s switch
            {
                WorkerStatus.Pending => Pending,
                WorkerStatus.Started => Connected,
                _                    => Disconnected,
            } : Disconnected;

        /// <summary>
        /// A TwoWay binding that pushes a value back would reach this and throw, so bindings using
        /// these converters must be one-way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    // Maps ConnectLogger.LogLevels to a foreground Brush for error and warning rows.
    // Returns DependencyProperty.UnsetValue for any other level so the default
    // color applies.
    public class LogLevelToBrushConverter : IValueConverter
    {
        /// <summary>
        /// These use the same hex values as Disconnected and Pending above, but they are separate
        /// Brush instances.
        /// </summary>
        public static readonly Brush Error   = (Brush)new BrushConverter().ConvertFromString("#ef4444")!;
        public static readonly Brush Warning = (Brush)new BrushConverter().ConvertFromString("#f59e0b")!;

        /// <summary>
        /// Levels other than Warning and Error return UnsetValue, so the binding falls back to the
        /// element's default or inherited foreground.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is ConnectLogger.LogLevels level ? level switch
            {
                ConnectLogger.LogLevels.Warning => Warning,
                ConnectLogger.LogLevels.Error   => Error,
                _                               => DependencyProperty.UnsetValue,
            } : DependencyProperty.UnsetValue;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    public class StatusToTextConverter : IValueConverter
    {
        /// <summary>
        /// Uses the same cases as StatusToBrushConverter, so the label and its colour always agree
        /// for the same status.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is WorkerStatus s ? s switch
            {
                WorkerStatus.Pending => "Connecting…",
                WorkerStatus.Started => "Connected",
                _                    => "Not connected",
            } : "Not connected";

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    public class BoolToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Anything other than a boxed true, including null, gives Collapsed, so the hidden element
        /// also takes no layout space.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is bool b && b ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
