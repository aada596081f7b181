/*
 * Enumerates six batch modes: conversions between pictures, programs and icons, grouping, fixing,
 * and library output.
 */
namespace Lorledor.Ico.Formats;

enum BatchMode { PicturesToIcons, IconsToPictures, ProgramsToIcons, GroupPictures, FixIcons, IconsToLibrary }
