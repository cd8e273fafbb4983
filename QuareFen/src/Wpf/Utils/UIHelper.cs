/*
 * DPI helpers and a command-binding helper for WPF controls. The current DPI is read by reflection
 * from a non-public static property of SystemParameters. The scale factor is measured against 96
 * DPI. The public threshold fields split DPI values into four back-to-back bands.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuareFen.Wpf.Utils
{
    public static class UIHelper
    {
        /// <summary>
        /// The bands are 0–108, 109–132, 133–168 and 169 upward. Each lower bound is the previous
        /// upper bound plus one, so no value falls between two bands.
        /// </summary>
        public static readonly int SmallLowerTreshold = 0;
        public static readonly int SmallUpperTreshold = 108;
        public static readonly int MediumLowerTreshold = SmallUpperTreshold + 1;
        public static readonly int MediumUpperTreshold = 132;
        public static readonly int LargeLowerTreshold = MediumUpperTreshold + 1;
        public static readonly int LargeUpperTreshold = 168;
        public static readonly int XLargeLowerTreshold = LargeUpperTreshold + 1;
        public static readonly int XLargeUpperTreshold = Int32.MaxValue;

        private const int Small = 96;
        private const int Medium = 120;
        private const int Large = 144;
        private const int XLarge = 192;

        public static int GetCurrentDPI()
        {
            PropertyInfo pInfo = typeof(SystemParameters).GetProperty("Dpi", BindingFlags.NonPublic | BindingFlags.Static);
            int dpi = (int)pInfo.GetValue(null, null);
            return dpi;
        }
        public static double GetCurrentDPIScaleFactor()
        {
            // 96 DPI gives 1.0 and 144 DPI gives 1.5.
            return GetCurrentDPI() / ((double)Small);
        }
        /// <summary>
        /// Both handlers mark the event handled, so it stops routing to other bindings. A null from
        /// canExecute disables the command.
        /// </summary>
        public static void AddHandledCommandBinding(UserControl control, ICommand command, Action<object> execute, Func<bool?> canExecute)
            => control.CommandBindings.Add(new CommandBinding(command,
                    (s, p) =>
                    {
                        execute(p.Parameter);
                        p.Handled = true;
                    },
                    (s, p) =>
                    {
                        p.CanExecute = canExecute() ?? false;
                        p.Handled = true;
                    }));
    }
}
