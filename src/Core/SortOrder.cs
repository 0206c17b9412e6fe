/*
 * Defines three sort keys: name, date and size.
 */
namespace ImgView.Core;

internal enum SortOrder { Name, Date, Size }
