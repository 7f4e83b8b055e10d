using System;
using System.ComponentModel;
using System.Windows;

namespace PelvaDor.Parameters
{

    /// <summary>
    /// Extension methods that watch a WPF DependencyObject's properties.
    /// </summary>
    public static class DependencyObjectExtensions
    {

        /// <summary>
        /// Runs the action with the object each time the value of the dependency property changes
        /// on it.
        /// </summary>
        /// <param name="target">Object to watch</param>
        /// <param name="property">Dependency property to watch</param>
        /// <param name="whatToDo">Action to run</param>
        public static void OnPropertyChanged<T>(this T target, DependencyProperty property, Action<T> whatToDo) where T : DependencyObject
        {
            DependencyPropertyDescriptor descriptor = DependencyPropertyDescriptor.FromProperty(property, target.GetType());
            descriptor.AddValueChanged(target, (sender, e) => whatToDo(target));
        }

    }
}
