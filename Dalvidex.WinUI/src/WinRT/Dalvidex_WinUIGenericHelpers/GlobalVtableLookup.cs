/*
 * Maps a .NET collection, array or enumerator adapter type to the Windows Runtime interface name
 * reported for it when it is handed to WinUI, covering the app's own lists, arrays, maps and
 * iterators. Lookup is by the exact text of the type's full name, tested one string after another,
 * and any type not in the table yields null. The table follows a few regular shapes. Arrays become
 * IBindableVector, and lists of app types become IVectorView of Object. Maps become IMap, IMapView
 * or only IIterable of Object, and enumerator adapters become IIterator of their element.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Generic;
using WinRT;
using WinRT.Interop;
using Microsoft.UI.Xaml.Interop;
using ABI.System.Collections.Generic;
#pragma warning disable CS8305 // Type is for evaluation purposes only and is subject to change or removal in future updates.
#pragma warning disable CS0169 // The field is never used
#pragma warning disable CA1416 // Validate platform compatibility

namespace WinRT.Dalvidex_WinUIGenericHelpers
{
    internal static partial class GlobalVtableLookup
    {
        /// <summary>
        /// Compares the type's text against each literal with ordinary case-sensitive string
        /// equality and returns the first match. For example, a List&lt;int&gt; matches the
        /// List`1[System.Int32] entry and yields IVector`1&lt;Int32&gt;. A List&lt;long&gt; matches
        /// nothing and yields null, because no base type, interface or similar generic is tried.
        /// </summary>
        private static string LookupRuntimeClassName(Type type)
        {
            // Type.ToString gives the namespace-qualified name, a backtick with the generic arity,
            // and the type arguments in brackets, as in
            // System.Collections.Generic.List`1[System.Int32]. Renaming or moving any type named
            // in a literal below stops its entry from matching.
            var typeString = type.ToString();
            // Arrays are reported through the non-generic bindable vector rather than a typed
            // IVector, so byte[] gets no UInt8 element name here. The same rule holds for every
            // array entry in the table, whether its element is a string, an int or an app type.
            if (typeString == "System.Byte[]")
            {
                return "Microsoft.UI.Xaml.Interop.IBindableVector";
            }
            // A read-only collection of an app type is named as a vector view whose element is
            // Object. The runtime name does not record ReelSymbolGroup, and the list and read-only
            // collection of each such type both have entries.
            if (typeString == "System.Collections.ObjectModel.ReadOnlyCollection`1[Dalvidex.WinUI.ReelSymbolGroup]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            // The tuple literal must match character for character, including the nullable Int32
            // written with its own `1[System.Int32] suffix. Adding, removing or reordering tuple
            // elements in the code that builds this collection needs the same change here and in
            // the matching List entry.
            if (typeString == "System.Collections.ObjectModel.ReadOnlyCollection`1[(Dalvidex.Layout.KeyChord, System.String, System.Int32?, System.Int32)`4[Dalvidex.Layout.KeyChord,System.String,System.Int32?`1[System.Int32],System.Int32]]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            // This string-to-byte-array map is reported only as an iterable of Object, not as a
            // map view. The BitmapImage and Int32-to-String maps further down do get IMapView
            // names with both arguments.
            if (typeString == "ABI.System.Collections.Generic.ConstantSplittableMap`2[System.String,System.Byte[]]")
            {
                return "Windows.Foundation.Collections.IIterable`1<Object>";
            }
            // The dictionary of images gets a full IMap name with both type arguments. Its
            // enumerator adapter and its KeyValuePair entries have their own entries, so the map,
            // its iterator and each pair all resolve.
            if (typeString == "System.Collections.Generic.Dictionary`2[System.String,Microsoft.UI.Xaml.Media.Imaging.BitmapImage]")
            {
                return "Windows.Foundation.Collections.IMap`2<String, Microsoft.UI.Xaml.Media.Imaging.BitmapImage>";
            }
            // The iterator's element is the WinRT key-value pair interface, with the same String
            // and BitmapImage arguments as the map it walks.
            if (typeString == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Collections.Generic.KeyValuePair`2[System.String,Microsoft.UI.Xaml.Media.Imaging.BitmapImage]]")
            {
                return "Windows.Foundation.Collections.IIterator`1<Windows.Foundation.Collections.IKeyValuePair`2<String, Microsoft.UI.Xaml.Media.Imaging.BitmapImage>>";
            }
            // An Int32 list is a mutable IVector with its element named Int32. By contrast, a List
            // of an app type such as CabinetStationProfile is reported as IVectorView`1<Object>,
            // so element kind decides both the element name and vector versus view.
            if (typeString == "System.Collections.Generic.List`1[System.Int32]")
            {
                return "Windows.Foundation.Collections.IVector`1<Int32>";
            }
            // Each enumerator adapter over a composition or XAML element type names that type in
            // IIterator`1. UIElement, FrameworkElement, Control, ContentControl, DependencyObject
            // and SelectorItem each need their own entry, because the exact match never falls back
            // to a base class.
            if (typeString == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[Microsoft.UI.Composition.IVisualElement]")
            {
                return "Windows.Foundation.Collections.IIterator`1<Microsoft.UI.Composition.IVisualElement>";
            }
            if (typeString == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[Microsoft.UI.Xaml.Controls.Control]")
            {
                return "Windows.Foundation.Collections.IIterator`1<Microsoft.UI.Xaml.Controls.Control>";
            }
            // An Int32-to-BoardBounds dictionary is reported only as IIterable`1<Object>. Its
            // ConstantSplittableMap and ReadOnlyDictionary forms get the same name, so none of the
            // three is described as a map.
            if (typeString == "System.Collections.Generic.Dictionary`2[System.Int32,Dalvidex.WinUI.Rendering.BoardBounds]")
            {
                return "Windows.Foundation.Collections.IIterable`1<Object>";
            }
            // The adapter over the non-generic IEnumerable yields IBindableIterable items rather
            // than a typed iterable.
            if (typeString == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Collections.IEnumerable]")
            {
                return "Windows.Foundation.Collections.IIterator`1<Microsoft.UI.Xaml.Interop.IBindableIterable>";
            }
            if (typeString == "System.Collections.ObjectModel.ReadOnlyCollection`1[Dalvidex.WinUI.ElementListEntry]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            // The Int32-to-String ConstantSplittableMap is the one form of that pair named as a
            // read-only IMapView. Dictionary and ReadOnlyDictionary of the same pair are both
            // named as IMap.
            if (typeString == "ABI.System.Collections.Generic.ConstantSplittableMap`2[System.Int32,System.String]")
            {
                return "Windows.Foundation.Collections.IMapView`2<Int32, String>";
            }
            if (typeString == "Dalvidex.WinUI.MachineLibraryEntry[]")
            {
                return "Microsoft.UI.Xaml.Interop.IBindableVector";
            }
            if (typeString == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[Microsoft.UI.Xaml.Controls.ComboBoxItem]")
            {
                return "Windows.Foundation.Collections.IIterator`1<Microsoft.UI.Xaml.Controls.ComboBoxItem>";
            }
            // Nested types appear with a plus sign between outer and inner class, as in
            // MainWindow+MatrixLampCell, so the literal uses that form.
            if (typeString == "System.Collections.ObjectModel.ReadOnlyCollection`1[Dalvidex.WinUI.MainWindow+MatrixLampCell]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            if (typeString == "ABI.System.Collections.Generic.ConstantSplittableMap`2[System.Int32,Dalvidex.WinUI.Rendering.BoardBounds]")
            {
                return "Windows.Foundation.Collections.IIterable`1<Object>";
            }
            // An adapter whose items are themselves IEnumerable of Object yields iterables, so the
            // result nests IIterable`1<Object> inside IIterator`1.
            if (typeString == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Collections.Generic.IEnumerable`1[System.Object]]")
            {
                return "Windows.Foundation.Collections.IIterator`1<Windows.Foundation.Collections.IIterable`1<Object>>";
            }
            if (typeString == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[Microsoft.UI.Xaml.DependencyObject]")
            {
                return "Windows.Foundation.Collections.IIterator`1<Microsoft.UI.Xaml.DependencyObject>";
            }
            if (typeString == "System.Collections.Generic.List`1[Dalvidex.WinUI.MainWindow+MatrixLampCell]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            // The named tuple's field names, Id and Before, are part of the literal, so renaming a
            // tuple field changes the text that has to match.
            if (typeString == "System.Collections.Generic.List`1[(System.String Id, Dalvidex.Layout.LayoutElement Before)`2[System.String,Dalvidex.Layout.LayoutElement]]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            if (typeString == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[Microsoft.UI.Xaml.UIElement]")
            {
                return "Windows.Foundation.Collections.IIterator`1<Microsoft.UI.Xaml.UIElement>";
            }
            if (typeString == "System.Collections.Generic.List`1[Dalvidex.WinUI.CabinetStationProfile]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            if (typeString == "System.Collections.Generic.List`1[Dalvidex.WinUI.ReelSymbolGroup]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            if (typeString == "System.Collections.Generic.List`1[Dalvidex.WinUI.MainWindow+NamedLampPickerRow]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            // A list of tuples that hold XAML shapes and controls is still reported as a view of
            // Object, because the tuple type itself has no WinRT element name.
            if (typeString == "System.Collections.Generic.List`1[(System.String Input, Microsoft.UI.Xaml.Shapes.Ellipse Dot, Microsoft.UI.Xaml.Controls.TextBlock Label, Microsoft.UI.Xaml.Controls.Border Highlight)`4[System.String,Microsoft.UI.Xaml.Shapes.Ellipse,Microsoft.UI.Xaml.Controls.TextBlock,Microsoft.UI.Xaml.Controls.Border]]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            // Hash sets are reported only as iterables, here with FrameworkElement as the element,
            // since the table gives them no vector or map name.
            if (typeString == "System.Collections.Generic.HashSet`1[Microsoft.UI.Xaml.FrameworkElement]")
            {
                return "Windows.Foundation.Collections.IIterable`1<Microsoft.UI.Xaml.FrameworkElement>";
            }
            // A read-only collection of Object is named as a mutable IVector`1<Object>, the same
            // name List of Object gets, not IVectorView.
            if (typeString == "System.Collections.ObjectModel.ReadOnlyCollection`1[System.Object]")
            {
                return "Windows.Foundation.Collections.IVector`1<Object>";
            }
            if (typeString == "System.Collections.ObjectModel.ReadOnlyCollection`1[Dalvidex.WinUI.CabinetStationProfile]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            if (typeString == "ABI.System.Collections.Generic.ConstantSplittableMap`2[System.String,Microsoft.UI.Xaml.Media.Imaging.BitmapImage]")
            {
                return "Windows.Foundation.Collections.IMapView`2<String, Microsoft.UI.Xaml.Media.Imaging.BitmapImage>";
            }
            if (typeString == "Dalvidex.WinUI.BoardSnapshot[]")
            {
                return "Microsoft.UI.Xaml.Interop.IBindableVector";
            }
            if (typeString == "System.Collections.Generic.Dictionary`2[System.Int32,System.String]")
            {
                return "Windows.Foundation.Collections.IMap`2<Int32, String>";
            }
            // SingleItemReadOnlyList is matched by its plain non-generic name and, like the
            // arrays, is reported as the non-generic bindable vector.
            if (typeString == "System.Collections.Specialized.SingleItemReadOnlyList")
            {
                return "Microsoft.UI.Xaml.Interop.IBindableVector";
            }
            // Arrays of layout types follow the array rule. LampShape, ImageFit,
            // VerticalTextAlign, TextAlign and MoneyReadoutSource arrays all map to
            // IBindableVector.
            if (typeString == "Dalvidex.Layout.LampShape[]")
            {
                return "Microsoft.UI.Xaml.Interop.IBindableVector";
            }
            if (typeString == "System.Collections.ObjectModel.ReadOnlyCollection`1[(System.Int32 Board, System.String Label)`2[System.Int32,System.String]]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            if (typeString == "Dalvidex.Layout.ImageFit[]")
            {
                return "Microsoft.UI.Xaml.Interop.IBindableVector";
            }
            if (typeString == "System.Collections.ObjectModel.ReadOnlyCollection`1[Dalvidex.WinUI.HelpShortcut]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            if (typeString == "System.Collections.Generic.List`1[Dalvidex.WinUI.CabinetBoardFitment]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            // The adapter over plain Object items is the fallback iterator shape, named
            // IIterator`1<Object>.
            if (typeString == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Object]")
            {
                return "Windows.Foundation.Collections.IIterator`1<Object>";
            }
            if (typeString == "System.Collections.ObjectModel.ReadOnlyCollection`1[Dalvidex.Layout.Modes.ArcadeCandidate]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            if (typeString == "Dalvidex.Layout.VerticalTextAlign[]")
            {
                return "Microsoft.UI.Xaml.Interop.IBindableVector";
            }
            if (typeString == "System.Collections.Generic.List`1[(System.Int32 Board, System.String Label)`2[System.Int32,System.String]]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            if (typeString == "System.Collections.ObjectModel.ReadOnlyCollection`1[Dalvidex.WinUI.SettingsWindow+SettingSearchEntry]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            // A read-only collection of Int32 keeps its element name and, like the Int32 List,
            // maps to IVector rather than to a view.
            if (typeString == "System.Collections.ObjectModel.ReadOnlyCollection`1[System.Int32]")
            {
                return "Windows.Foundation.Collections.IVector`1<Int32>";
            }
            if (typeString == "System.Collections.Generic.Dictionary`2[System.String,System.Byte[]]")
            {
                return "Windows.Foundation.Collections.IIterable`1<Object>";
            }
            // A string set is an iterable of String, which keeps the element name that the
            // FrameworkElement set also keeps.
            if (typeString == "System.Collections.Generic.HashSet`1[System.String]")
            {
                return "Windows.Foundation.Collections.IIterable`1<String>";
            }
            if (typeString == "System.Collections.ObjectModel.ReadOnlyCollection`1[(System.String Input, Microsoft.UI.Xaml.Shapes.Ellipse Dot, Microsoft.UI.Xaml.Controls.TextBlock Label, Microsoft.UI.Xaml.Controls.Border Highlight)`4[System.String,Microsoft.UI.Xaml.Shapes.Ellipse,Microsoft.UI.Xaml.Controls.TextBlock,Microsoft.UI.Xaml.Controls.Border]]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            if (typeString == "System.Collections.ObjectModel.ReadOnlyCollection`1[Dalvidex.Editing.ScaffoldCoin]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            // A single Int32-to-String pair maps to the WinRT key-value pair interface with both
            // arguments, matching the pairs the Int32-to-String map iterator yields.
            if (typeString == "System.Collections.Generic.KeyValuePair`2[System.Int32,System.String]")
            {
                return "Windows.Foundation.Collections.IKeyValuePair`2<Int32, String>";
            }
            if (typeString == "System.Collections.Generic.List`1[Dalvidex.WinUI.KeyMappingEntry]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            // The read-only dictionary of images gets the same IMap name as the mutable
            // Dictionary, not an IMapView name.
            if (typeString == "System.Collections.ObjectModel.ReadOnlyDictionary`2[System.String,Microsoft.UI.Xaml.Media.Imaging.BitmapImage]")
            {
                return "Windows.Foundation.Collections.IMap`2<String, Microsoft.UI.Xaml.Media.Imaging.BitmapImage>";
            }
            if (typeString == "System.Int32[]")
            {
                return "Microsoft.UI.Xaml.Interop.IBindableVector";
            }
            if (typeString == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[Microsoft.UI.Composition.IVisualElement2]")
            {
                return "Windows.Foundation.Collections.IIterator`1<Microsoft.UI.Composition.IVisualElement2>";
            }
            if (typeString == "System.Collections.ObjectModel.ReadOnlyCollection`1[Dalvidex.WinUI.MainWindow+NamedLampPickerRow]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            if (typeString == "Dalvidex.WinUI.MainWindow+RecentEntry[]")
            {
                return "Microsoft.UI.Xaml.Interop.IBindableVector";
            }
            if (typeString == "System.Collections.ObjectModel.ReadOnlyDictionary`2[System.Int32,System.String]")
            {
                return "Windows.Foundation.Collections.IMap`2<Int32, String>";
            }
            if (typeString == "System.Collections.Generic.List`1[(Dalvidex.Layout.KeyChord, System.String, System.Int32?, System.Int32)`4[Dalvidex.Layout.KeyChord,System.String,System.Int32?`1[System.Int32],System.Int32]]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            if (typeString == "System.Collections.ObjectModel.ReadOnlyCollection`1[Dalvidex.Layout.LayoutElement]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            // A read-only collection of ComboBoxItem keeps the XAML element name and is named as
            // IVector, as the ComboBoxItem List is.
            if (typeString == "System.Collections.ObjectModel.ReadOnlyCollection`1[Microsoft.UI.Xaml.Controls.ComboBoxItem]")
            {
                return "Windows.Foundation.Collections.IVector`1<Microsoft.UI.Xaml.Controls.ComboBoxItem>";
            }
            if (typeString == "System.Collections.ObjectModel.ReadOnlyCollection`1[Dalvidex.WinUI.CabinetBoardFitment]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            if (typeString == "System.String[]")
            {
                return "Microsoft.UI.Xaml.Interop.IBindableVector";
            }
            if (typeString == "Dalvidex.Layout.MoneyReadoutSource[]")
            {
                return "Microsoft.UI.Xaml.Interop.IBindableVector";
            }
            if (typeString == "Dalvidex.Editing.ScaffoldInput[]")
            {
                return "Microsoft.UI.Xaml.Interop.IBindableVector";
            }
            if (typeString == "Dalvidex.WinUI.ArchivedSnapshot[]")
            {
                return "Microsoft.UI.Xaml.Interop.IBindableVector";
            }
            if (typeString == "System.Collections.Generic.List`1[Dalvidex.Layout.WinPlanRow]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            if (typeString == "Dalvidex.Layout.TextAlign[]")
            {
                return "Microsoft.UI.Xaml.Interop.IBindableVector";
            }
            if (typeString == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.String]")
            {
                return "Windows.Foundation.Collections.IIterator`1<String>";
            }
            if (typeString == "System.Collections.ObjectModel.ReadOnlyCollection`1[Dalvidex.Layout.WinPlanRow]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            if (typeString == "System.Collections.Generic.List`1[Dalvidex.Editing.ScaffoldCoin]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            if (typeString == "System.Collections.Generic.List`1[Dalvidex.WinUI.SettingsWindow+SettingSearchEntry]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            if (typeString == "System.Collections.Generic.List`1[Dalvidex.WinUI.HelpShortcut]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            if (typeString == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Int32]")
            {
                return "Windows.Foundation.Collections.IIterator`1<Int32>";
            }
            if (typeString == "System.Collections.Generic.List`1[System.String]")
            {
                return "Windows.Foundation.Collections.IVector`1<String>";
            }
            if (typeString == "System.Collections.Generic.List`1[Dalvidex.Layout.LayoutElement]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            if (typeString == "Dalvidex.Core.Devices.CalypsoFrame[]")
            {
                return "Microsoft.UI.Xaml.Interop.IBindableVector";
            }
            if (typeString == "System.Collections.Generic.KeyValuePair`2[System.String,Microsoft.UI.Xaml.Media.Imaging.BitmapImage]")
            {
                return "Windows.Foundation.Collections.IKeyValuePair`2<String, Microsoft.UI.Xaml.Media.Imaging.BitmapImage>";
            }
            if (typeString == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[Microsoft.UI.Xaml.Controls.ContentControl]")
            {
                return "Windows.Foundation.Collections.IIterator`1<Microsoft.UI.Xaml.Controls.ContentControl>";
            }
            // WinRT names the 8-bit unsigned type UInt8, so a System.Byte adapter becomes
            // IIterator`1<UInt8> rather than repeating the .NET name.
            if (typeString == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Byte]")
            {
                return "Windows.Foundation.Collections.IIterator`1<UInt8>";
            }
            if (typeString == "System.Collections.ObjectModel.ReadOnlyCollection`1[System.String]")
            {
                return "Windows.Foundation.Collections.IVector`1<String>";
            }
            if (typeString == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[Microsoft.UI.Xaml.FrameworkElement]")
            {
                return "Windows.Foundation.Collections.IIterator`1<Microsoft.UI.Xaml.FrameworkElement>";
            }
            if (typeString == "System.Collections.ObjectModel.ObservableCollection`1[Dalvidex.WinUI.ElementListEntry]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            if (typeString == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[Microsoft.UI.Xaml.Controls.Primitives.SelectorItem]")
            {
                return "Windows.Foundation.Collections.IIterator`1<Microsoft.UI.Xaml.Controls.Primitives.SelectorItem>";
            }
            if (typeString == "System.Collections.Generic.List`1[System.Object]")
            {
                return "Windows.Foundation.Collections.IVector`1<Object>";
            }
            if (typeString == "System.Collections.ObjectModel.ReadOnlyDictionary`2[System.Int32,Dalvidex.WinUI.Rendering.BoardBounds]")
            {
                return "Windows.Foundation.Collections.IIterable`1<Object>";
            }
            // An adapter over sequences of characters, for example over strings viewed as
            // IEnumerable of Char, yields iterables of Char16, the Windows Runtime name of Char.
            if (typeString == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Collections.Generic.IEnumerable`1[System.Char]]")
            {
                return "Windows.Foundation.Collections.IIterator`1<Windows.Foundation.Collections.IIterable`1<Char16>>";
            }
            // The read-only form of the string-to-byte-array map gets the same IIterable`1<Object>
            // name as the Dictionary and ConstantSplittableMap forms.
            if (typeString == "System.Collections.ObjectModel.ReadOnlyDictionary`2[System.String,System.Byte[]]")
            {
                return "Windows.Foundation.Collections.IIterable`1<Object>";
            }
            if (typeString == "System.Collections.Generic.List`1[Microsoft.UI.Xaml.Controls.ComboBoxItem]")
            {
                return "Windows.Foundation.Collections.IVector`1<Microsoft.UI.Xaml.Controls.ComboBoxItem>";
            }
            if (typeString == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[Microsoft.UI.Composition.IAnimationObject]")
            {
                return "Windows.Foundation.Collections.IIterator`1<Microsoft.UI.Composition.IAnimationObject>";
            }
            if (typeString == "System.Collections.ObjectModel.ReadOnlyCollection`1[(System.String Id, Dalvidex.Layout.LayoutElement Before)`2[System.String,Dalvidex.Layout.LayoutElement]]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            if (typeString == "System.Collections.Generic.List`1[Dalvidex.Layout.Modes.ArcadeCandidate]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            if (typeString == "System.Collections.ObjectModel.ReadOnlyCollection`1[Dalvidex.WinUI.KeyMappingEntry]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }
            // This iterator over Int32-to-String pairs completes the set with the map, the map
            // view and the single pair, so enumerating that map resolves at every step.
            if (typeString == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Collections.Generic.KeyValuePair`2[System.Int32,System.String]]")
            {
                return "Windows.Foundation.Collections.IIterator`1<Windows.Foundation.Collections.IKeyValuePair`2<Int32, String>>";
            }
            // Every type not listed above falls through to null, so a new collection type passed
            // to WinUI gets no name from this method until an entry with its exact text is added.
            return null;
        }
    }
}
