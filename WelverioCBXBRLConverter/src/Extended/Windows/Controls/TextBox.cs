/*
 * Declares a handler delegate for preview text changes and an enum naming six kinds of text
 * change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Extended.Windows.Controls
{
    public delegate void PreviewTextChangedEventHandler(object sender, PreviewTextChangedEventArgs e);
    public enum TextChangedType { Assign, Delete, Insert, Replace, Undo, Redo }
}
