/*
 * Pairs a column's index in the old and new files with its name as UTF-8 bytes.
 */
using System.Buffers;

namespace RennoBex.Core.Diff;

readonly record struct CompareColumn(
    int Old,
    int New,
    byte[] NameUtf8);
