/*
 * Declares three plain enumerations whose members take default integer values counting up from
 * zero.
 */
using System.Text.Json.Serialization;

namespace Lorledor.Ico.Model;

internal enum IconKind { Icon, Cursor, Strip }

internal enum FindingLevel { Problem, Advice, Note, Clear }

internal enum BlendMode { Normal, Multiply, Screen, Overlay, Darken, Lighten, Add, Difference }
