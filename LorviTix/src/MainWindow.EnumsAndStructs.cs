/*
 * Declares private nested value types for the main window: a colour-dialog structure, an integer
 * point, and enums naming review commands, keyboard shortcut actions, load-row states, a handover
 * result and storey visibility modes.
 */
using System;
using OpenTK.Mathematics;
using Microsoft.Win32;
using System.Collections.Concurrent;
using WpfPoint = System.Windows.Point;
using System.IO.Compression;
using System.Xml.Linq;
using System.Diagnostics.CodeAnalysis;
using Xbim.Ifc;
using Xbim.Common;
using Xbim.Common.Step21;
using Xbim.ModelGeometry.Scene;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Text.Json;
using System.Text.Json.Nodes;
using WpfSize = System.Windows.Size;

namespace LorviTix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Field order and widths follow the Win32 CHOOSECOLOR layout, so reordering or retyping
        /// fields would break any native call that passes this struct.
        /// </summary>
        private struct ChooseColorInfo
        {
            public int StructSize;
            public nint Owner;
            public nint Instance;
            public int RgbResult;
            public nint CustomColors;
            public int Flags;
            public nint CustomData;
            public nint Hook;
            public nint TemplateName;
        }

        /// <summary>
        /// Integer screen coordinates laid out like the Win32 POINT structure.
        /// </summary>
        private struct CursorPoint
        {
            public int X;
            public int Y;
        }

        private enum ReviewCommand
        {
            ShowProperties,
            Fit,
            ToggleSection,
            SectionAtContextFace,
            SectionBoxAroundSelection,
            ClearSections,
            ToggleMeasure,
            ClearMeasure,
            ToggleIsolate,
            IsolateSelection,
            HideSelection,
            ShowAll,
            OpenColors,
            AddComment,
            ToggleProjection
        }

        /// <summary>
        /// None is the first member, so a default-initialised ShortcutAction means no action.
        /// </summary>
        private enum ShortcutAction
        {
            None,
            Open,
            Save,
            Undo,
            Redo,
            Help,
            Diagnostics,
            Fit,
            ToggleSection,
            ToggleMeasure,
            ToggleIsolate,
            HideSelection,
            ShowAll,
            ToggleProjection
        }

        /// <summary>
        /// Waiting is the first member and therefore the default state of a new row.
        /// </summary>
        private enum LoadRowState
        {
            Waiting,
            Busy,
            Done,
            Failed,
            PreviewOnly,
            Cancelled,
            Removed
        }

        private enum Handover
        {
            Ok,
            NoModel,
            Unavailable
        }

        /// <summary>
        /// All is the first member, so an unset mode reads as All.
        /// </summary>
        private enum StoreyVisibilityMode
        {
            All,
            Filter,
            Custom,
            Unknown
        }
    }
}
