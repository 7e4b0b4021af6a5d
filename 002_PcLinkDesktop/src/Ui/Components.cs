/*
 * Declares the ButtonKind, HistoryKind and Tone enums, each just a set of named values.
 */
using System.Drawing.Drawing2D;

namespace PcLink.Desktop.Ui;

internal enum ButtonKind { Outline, Filled, Danger, Accent }
internal enum HistoryKind { Info, Send, Receive, Cancel, Error }
internal enum Tone { Muted, Normal, Send, Receive, Error, Warn }
