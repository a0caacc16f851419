/*
 * Carries the change kind and the text for a preview text-changed routed event. Both values are
 * set in the constructor and are read-only afterwards.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Extended.Windows.Controls
{
    public class PreviewTextChangedEventArgs: RoutedEventArgs
    {
        public PreviewTextChangedEventArgs(RoutedEvent routedEvent, TextChangedType type, string text) : base(routedEvent)
        {
            Type = type;
            Text = text;
        }

        /// <summary>
        /// Unlike the first overload, this one also sets the event's Source.
        /// </summary>
        public PreviewTextChangedEventArgs(RoutedEvent routedEvent, object source, TextChangedType type, string text): base(routedEvent, source)
        {
            Type = type;
            Text = text;
        }

        public string Text { get; private set; }
        public TextChangedType Type { get; private set; }
    }
}
